/*
 * Chooses instrument range settings from successive measurement samples. Evaluate is called once
 * per sample with the current settings and returns a new target, or null to keep the present one.
 * It walks a fixed priority of checks: range-limit hold, zener descent, lock validation, diode,
 * small capacitor, open circuit, inductor, resistor, and short or capacitor search, then good
 * curve. When none of these settle, it falls through to a stepwise voltage and resistor search.
 * Fields carry this state between calls, so samples must arrive in order, and Evaluate does
 * nothing until Start is called.
 */
using System;

namespace PC_Scope
{
    internal sealed class CtAutoMode
    {
        /// <summary>
        /// Counts consecutive samples that support the present state; Apply resets it whenever a
        /// new target is issued.
        /// </summary>
        int stable;
        /// <summary>
        /// Counts consecutive samples that contradict a lock or a range-limit hold; three in a row
        /// end it.
        /// </summary>
        int changed;
        /// <summary>
        /// 0 means none, 1 is checking for a capacitor at falling frequency, 2 is checking for an
        /// inductor at rising frequency, and 3 is short circuit locked.
        /// </summary>
        int shortMode;
        /// <summary>
        /// 0 means none, 1 is moving to the diode range, 2 is diode locked, 3 is zener locked, and
        /// 4 is stepping voltage down while the zener persists.
        /// </summary>
        int diodeMode;
        /// <summary>
        /// Holds the lowest voltage ordinal at which a zener response was last seen during descent.
        /// </summary>
        int bestZenerVoltage;
        int searchDivider;
        /// <summary>
        /// Counts targets issued since the last reset; the search gives up at 24.
        /// </summary>
        int steps;
        /// <summary>
        /// Set by the resistor and good-curve locks: 1 for capacitor, 2 for resistor, 3 for other.
        /// </summary>
        int lockedKind;
        int openConfirm;
        bool enabled;
        bool locked;
        bool open;
        bool inductive;
        bool limit;
        double limitVpp;
        double limitIpp;
        string status;

        internal bool Enabled { get { return enabled; } private set { enabled=value; } }
        internal bool Locked { get { return locked; } private set { locked=value; } }
        internal string Status { get { return status; } private set { status=value; } }
        internal void Start()
        {
            Enabled=true;
            ResetSearch();
        }
        internal void Stop()
        {
            Enabled=false;
            Locked=false;
            Status="Off";
        }
        internal void ResetSearch()
        {
            Locked=false;
            openConfirm=stable=changed=shortMode=diodeMode=searchDivider=steps=lockedKind=0;
            inductive=limit=open=false;
            bestZenerVoltage=2;
            Status="Auto scaling";
        }
        /// <summary>
        /// Returns null when the requested range is already active, otherwise the new target. Every
        /// issued target restarts the stability count and uses one step of the budget.
        /// </summary>
        CtAutoSettings Apply(CtAutoSettings current, int v,int f,int r)
        {
            CtAutoSettings target=CtAutoSettings.Target(v,f,r);
            if(current.Same(target)) return null;
            stable=0;steps++;return target;
        }
        /// <summary>
        /// Marks the mode locked even when Apply returns null because the range already matches.
        /// </summary>
        CtAutoSettings Lock(CtAutoSettings current, int v,int f,int r,string message)
        {
            CtAutoSettings target=Apply(current,v,f,r);
            Locked=true;changed=0;Status=message;return target;
        }
        /// <summary>
        /// Records the sample that hit the limit so Evaluate can stay idle until the signal changes
        /// noticeably.
        /// </summary>
        void HoldLimit(CtAutoSample sample)
        {
            limit=true;
            Locked=false;
            changed=0;
            limitVpp=sample.Vpp;
            limitIpp=sample.Ipp;
            Status="Range limit";
        }
        internal CtAutoSettings Evaluate(CtAutoSample sample, CtAutoSettings current)
        {
            if(!Enabled) return null;
            if(!sample.Open) openConfirm=0;
            // A high-voltage, low-current capacitive trace below frequency ordinal 3 is retried at
            // frequency 3, and this overrides any lock.
            bool smallCapacitor=sample.HasCapacitiveSignal && sample.Vpp>2700 && sample.Ipp<650 && current.Frequency<3;
            if(limit)
            {
                // The tolerance is the larger of 100 or 20 percent of the recorded value; with
                // limitVpp 2000, a Vpp change beyond 400 counts. Three differing samples in a row
                // restart the search.
                bool differs=Math.Abs(sample.Vpp-limitVpp)>Math.Max(100,limitVpp*.20)||Math.Abs(sample.Ipp-limitIpp)>Math.Max(100,limitIpp*.20);
                changed=differs?changed+1:0;
                if(changed<3) return null;
                ResetSearch();
            }
            if(diodeMode==4)
            {
                // Trace: a zener at voltage 4 records 4 and steps to 3; a zener at 3 records 3 and
                // steps to 2; no zener at 2 then locks at 3, the last voltage that still showed
                // it.
                if(sample.Zener)
                {
                    bestZenerVoltage=current.Voltage;
                    if(current.Voltage>2) return Apply(current,current.Voltage-1,1,2);
                }
                diodeMode=3;
                return Lock(current,bestZenerVoltage,1,2,"Zener locked");
            }
            if(Locked)
            {
                // A resistor lock is re-checked through the resistive branch below on every sample
                // instead of returning here, so a change in the best resistor can still move the
                // range.
                bool resistorLock=lockedKind==2&&!open&&shortMode==0&&!inductive&&diodeMode==0;
                bool keepsLock=(open&&current.Same(CtAutoSettings.StartRange)&&sample.Open)||
                    (resistorLock&&sample.Resistive&&current.Frequency==1)||
                    (shortMode==3&&sample.Short&&!sample.Capacitive&&!sample.Inductive&&!sample.Resistive)||
                    (shortMode==1&&sample.Capacitive&&!sample.Short)||
                    (inductive&&sample.Inductive)||
                    (diodeMode==2&&sample.Diode&&!sample.Zener)||
                    (diodeMode==3&&sample.Zener)||
                    (!open&&shortMode==0&&!inductive&&diodeMode==0&&sample.GoodCurve&&!sample.Diode&&!sample.Open&&!sample.Short&&
                    ((lockedKind==1&&sample.Capacitive)||(lockedKind==3&&!sample.Capacitive&&!sample.Inductive&&!sample.Resistive)));
                if(smallCapacitor) keepsLock=false;
                changed=keepsLock?0:changed+1;
                if(keepsLock&&!resistorLock) return null;
                // Contradicting samples are tolerated twice; the third in a row drops the lock and
                // restarts the search before the checks below.
                if(!keepsLock&&changed<3) return null;
                if(!keepsLock) ResetSearch();
            }
            if(sample.Diode)
            {
                open=inductive=false;
                shortMode=0;
                Status="Checking diode";
                // Diodes are tested at resistor 2 and frequency 1 with a voltage ordinal of at
                // least 2; any other range is moved there first.
                if(current.Resistor!=2||current.Frequency!=1||current.Voltage<2)
                {
                    diodeMode=1;
                    return Apply(current,Math.Max(2,current.Voltage),1,2);
                }
                if(sample.Zener)
                {
                    bestZenerVoltage=current.Voltage;
                    if(current.Voltage>2)
                    {
                        diodeMode=4;
                        Status="Checking zener";
                        return Apply(current,current.Voltage-1,1,2);
                    }
                    diodeMode=3;
                    return Lock(current,2,1,2,"Zener locked");
                }
                diodeMode=2;
                return Lock(current,2,1,2,"Diode locked");
            }
            if(smallCapacitor)
            {
                Locked=false;
                open=inductive=false;
                diodeMode=shortMode=0;
                Status="Checking small capacitor";
                return Apply(current,current.Voltage,3,2);
            }
            if(sample.Open)
            {
                Locked=false;
                open=inductive=false;diodeMode=shortMode=0;
                Status="Checking open circuit";
                if(!current.Same(CtAutoSettings.StartRange))
                {
                    // Leaving the start range resets the confirmation count, so only samples taken
                    // in that range are counted.
                    openConfirm=0;
                    return Apply(current,4,CtAutoSettings.StartRange.Frequency,2);
                }
                // Three consecutive open-circuit samples are required before locking.
                if(++openConfirm<3) return null;
                open=true;
                openConfirm=0;
                return Lock(current,4,CtAutoSettings.StartRange.Frequency,2,"Open circuit");
            }
            if(sample.Inductive)
            {
                shortMode=diodeMode=0;
                open=false;inductive=true;
                // Locks on the resistor nearest the coil's impedance, so a large coil does not read
                // as open through 48.1 Ohm.
                int coil=0;
                for(int i=1;i<3;i++) if(Math.Abs(sample.Resistance-CtAutoSettings.Resistors[i])<Math.Abs(sample.Resistance-CtAutoSettings.Resistors[coil])) coil=i;
                return Lock(current,2,3,coil,"Inductor locked");
            }
            if(sample.Resistive&&(shortMode==0||current.Frequency==3))
            {
                // A resistance grading match is stronger evidence than a false
                // short-circuit/capacitor decision from the initial discharge
                // transient.
                if(open||inductive||shortMode!=0||diodeMode!=0) { stable=0; Locked=false; }
                open=inductive=false;
                diodeMode=shortMode=0;
                int best=0;
                // Picks the resistor index whose nominal value is nearest the measured resistance;
                // a tie keeps the lower index.
                for(int i=1;i<3;i++) if(Math.Abs(sample.Resistance-CtAutoSettings.Resistors[i])<Math.Abs(sample.Resistance-CtAutoSettings.Resistors[best])) best=i;
                if(best!=current.Resistor)
                {
                    Locked=false;
                    Status="Optimizing resistor";
                    // Moves one index per call toward the best. For example, from 0 with best 2,
                    // this returns resistor 1 and the next sample re-evaluates.
                    return Apply(current,current.Voltage,current.Frequency,current.Resistor+Math.Sign(best-current.Resistor));
                }
                if(current.Frequency!=1)
                {
                    Locked=false;
                    Status="Setting resistor to 100Hz";
                    return Apply(current,current.Voltage,1,current.Resistor);
                }
                if(Locked&&lockedKind==2)
                {
                    Status="Resistor locked";
                    return null;
                }
                Status="Optimizing resistor";
                // Three consecutive settled samples at the best resistor and frequency 1 lock it
                // as kind 2.
                if(++stable>=3)
                {
                    Locked=true;
                    lockedKind=2;
                    changed=0;
                    Status="Resistor locked";
                }
                return null;
            }
            // Runs only while unlocked; a locked short or capacitor is kept or dropped by the lock
            // check above.
            if(!Locked&&(sample.Short||shortMode!=0))
            {
                open=inductive=false;
                diodeMode=0;
                // The resistor steps down to index 0, one call at a time, before any frequency
                // change.
                if(current.Resistor>0) return Apply(current,current.Voltage,current.Frequency,current.Resistor-1);
                if(shortMode==0) { Status="Checking capacitor"; shortMode=1; stable=0; }
                if(shortMode==1)
                {
                    if(current.Frequency>0) return Apply(current,current.Voltage,current.Frequency-1,0);
                    if(sample.Capacitive) return Lock(current,2,0,0,"Capacitor locked");
                    // At frequency 0 without a capacitive reading, four consecutive samples are
                    // needed before switching to the inductor check.
                    if(++stable<4) return null;
                    shortMode=2; Status="Checking inductor";
                }
                // Frequency then climbs one step per call up to 3; reaching it with no other
                // branch firing locks as a short circuit.
                if(current.Frequency<3) return Apply(current,current.Voltage,current.Frequency+1,0);
                shortMode=3;
                return Lock(current,2,0,0,"Short circuit");
            }
            diodeMode=shortMode=0;
            open=inductive=false;
            if(sample.GoodCurve)
            {
                Status="Auto scaling";
                // Three consecutive good curves lock, with lockedKind taken from the sample's
                // shape.
                if(++stable>=3) { Locked=true; lockedKind=sample.Capacitive?1:sample.Resistive?2:3;
                    Status=sample.Capacitive?"Capacitor locked":sample.Resistive?"Resistor locked":"Auto scale locked";
                }
                return null;
            }
            // Already-valid ranges do not need the full staircase search. This
            // short hold avoids ripple or temporary clipping causing range hunt.
            Locked=false;
            stable=0;
            Status="Auto scaling";
            // The search acts only on every second sample.
            if(++searchDivider<2) return null;
            searchDivider=0;
            // After 24 issued targets, the search stops and waits for the signal to change.
            if(steps>=24) { HoldLimit(sample); return null; }
            int v=current.Voltage,r=current.Resistor;
            // Each rule prefers one setting and uses the other only at its bound. For example,
            // clipping at resistor 2 lowers the voltage instead.
            if(sample.Clipped||sample.Ipp>2800)
            {
                if(r<2) r++;
                else if(v>0) v--;
            }
            else if(sample.Ipp<160)
            {
                if(r>0) r--;
                else if(v<4) v++;
            }
            else if(sample.Vpp<650)
            {
                if(v<4) v++;
                else if(r<2) r++;
            }
            else if(sample.Vpp>3300)
            {
                if(v>0) v--;
                else if(r<2) r++;
            }
            CtAutoSettings adjusted=Apply(current,v,current.Frequency,r);
            // When no rule applies, or both settings are at their bounds, v and r are unchanged,
            // so Apply returns null and the mode holds as a range limit.
            if(adjusted==null) HoldLimit(sample);
            return adjusted;
        }
    }
}
