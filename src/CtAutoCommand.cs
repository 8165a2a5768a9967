/*
 * Drives a range change toward a target setting one parameter at a time. Begin stores the target,
 * and the caller then calls Next on each frame with the measured settings. Next either returns
 * null while waiting or issues one command. That command stays awaiting until frames report the
 * parameter at the commanded ordinal on at least two frames and a hold time has passed. A command
 * still awaiting after three seconds sets Failed and drops the target, so Busy is false until
 * Begin is called again.
 */
using System;

namespace PC_Scope
{
    internal sealed class CtAutoCommand
    {
        internal byte Code;
        internal byte Value;
        internal int Parameter;      // 0 voltage, 1 frequency, 2 resistor
        internal int Ordinal;
    }
    internal sealed class CtAutoCommandQueue
    {
        CtAutoSettings target;
        CtAutoCommand awaiting;
        DateTime sentAt;
        int acknowledgedFrames;
        internal bool Busy { get { return target!=null; } }
        internal bool Failed { get; private set; }
        internal void Cancel()
        {
            target=null;
            awaiting=null;
            Failed=false;
            acknowledgedFrames=0;
        }
        internal void Begin(CtAutoSettings settings)
        {
            Cancel();
            target=settings;
        }
        internal bool TimedOut(DateTime now)
        {
            if(awaiting==null||(now-sentAt).TotalSeconds<3) return false;
            Failed=true;
            target=null;
            awaiting=null;
            return true;
        }
        internal CtAutoCommand Next(CtAutoSettings current,DateTime now)
        {
            if(!Busy||Failed) return null;
            if(TimedOut(now)) return null;
            if(awaiting!=null)
            {
                // Reads the reported ordinal of the awaited parameter. A mismatch restarts the
                // acknowledgement count and keeps waiting, leaving the three-second timeout to end
                // a command that never takes effect.
                int actual=awaiting.Parameter==0?current.Voltage:awaiting.Parameter==1?current.Frequency:current.Resistor;
                if(actual!=awaiting.Ordinal) { acknowledgedFrames=0; return null; }
                acknowledgedFrames++;
                // The hold is 350 ms when the frequency ordinal is 0 and 200 ms otherwise, counted
                // from when the command was issued.
                double hold=current.Frequency==0?350:200;
                if(acknowledgedFrames<2||(now-sentAt).TotalMilliseconds<hold) return null;
                awaiting=null;
            }
            // Completion is checked only after any awaited command is acknowledged, so a finished
            // change clears the target instead of issuing a redundant command.
            if(current.Same(target)) { target=null; return null; }
            CtAutoCommand c=new CtAutoCommand();
            // When the target resistor is 0 and voltage is above 2, voltage is sent first, ahead
            // of lowering the resistor, unless it already is the target's.
            if(target.Resistor==0&&current.Voltage>2&&current.Voltage!=target.Voltage)
            {
                c.Parameter=0;
                c.Ordinal=target.Voltage;
            }
            else if(current.Resistor!=target.Resistor)
            {
                c.Parameter=2;
                c.Ordinal=target.Resistor;
            }
            else if(current.Frequency!=target.Frequency)
            {
                c.Parameter=1;
                c.Ordinal=target.Frequency;
            }
            else
            {
                c.Parameter=0;
                c.Ordinal=target.Voltage;
            }
            // Parameter 0, 1 and 2 map to codes 253, 252 and 251. Voltage and resistor ordinals
            // are translated through lookup tables, while the frequency ordinal is sent as its own
            // value.
            c.Code=c.Parameter==0?(byte)253:c.Parameter==1?(byte)252:(byte)251;
            c.Value=c.Parameter==0?CtAutoSettings.VoltageIds[c.Ordinal]:c.Parameter==1?(byte)c.Ordinal:CtAutoSettings.ResistorIds[c.Ordinal];
            awaiting=c;
            sentAt=now;
            acknowledgedFrames=0;
            return c;
        }
    }
}
