/*
 * Moves the instrument from its current settings to a target one parameter at a time. Begin stores
 * the target, and each call to Next, given freshly read settings, either waits on the pending
 * command or returns the next command to send. A command counts as applied only after the
 * read-back has matched on at least two calls in a row and a settling time has passed. If that
 * takes 3 seconds or more, the queue drops the target and reports Failed until Cancel or Begin is
 * called.
 */
using System;

namespace PC_Scope {
    internal sealed class CtAutoCommand
    {
        internal byte Code;
        internal byte Value;
        internal int Parameter;
        internal int Ordinal;
    }
    internal sealed class CtAutoCommandQueue
    {
        CtAutoSettings target;
        /// <summary>
        /// Null when no command is pending; sentAt and acknowledgedFrames describe this pending
        /// command only.
        /// </summary>
        CtAutoCommand awaiting;
        DateTime sentAt;
        int acknowledgedFrames;
        internal bool Busy { get { return target != null; } }
        internal bool Failed { get; private set; }
        internal void Cancel() { target = null; awaiting = null; Failed = false; acknowledgedFrames = 0; }
        internal void Begin(CtAutoSettings settings) { Cancel(); target = settings; }
        internal bool TimedOut(DateTime now) {
            if (awaiting == null || (now - sentAt).TotalSeconds < 3) return false;
            Failed = true; target = null; awaiting = null; return true;
        }
        /// <summary>
        /// Returns null in several cases: while idle, after a timeout, while the pending command is
        /// still unconfirmed, or once the current settings equal the target, which also clears the
        /// target and ends Busy.
        /// </summary>
        internal CtAutoCommand Next(CtAutoSettings current, DateTime now) {
            if (!Busy || Failed) return null;
            if (TimedOut(now)) return null;
            if (awaiting != null) {
                int actual = awaiting.Parameter == 0 ? current.Voltage
                    : awaiting.Parameter == 1 ? current.Frequency : current.Resistor;
                if (actual != awaiting.Ordinal) { acknowledgedFrames = 0; return null; }
                acknowledgedFrames++;
                // Example: with frequency 0, a command sent at time t is accepted on the first
                // call that has two or more consecutive matching reads and comes 350 ms or more
                // after t. A mismatching read restarts the count.
                double settling = current.Frequency == 0 ? 350 : 200;
                if (acknowledgedFrames < 2
                    || (now - sentAt).TotalMilliseconds < settling) return null;
                awaiting = null;
            }
            if (current.Same(target)) { target = null; return null; }
            CtAutoCommand command = new CtAutoCommand();
            // Each command sets one parameter. When heading for resistor 0 with voltage above 2,
            // voltage is sent first, unless it already is the target's.
            if (target.Resistor == 0 && current.Voltage > 2 && current.Voltage != target.Voltage) { command.Parameter = 0; command.Ordinal = target.Voltage; }
            else if (current.Resistor != target.Resistor) { command.Parameter = 2; command.Ordinal = target.Resistor; }
            else if (current.Frequency != target.Frequency) { command.Parameter = 1; command.Ordinal = target.Frequency; }
            else { command.Parameter = 0; command.Ordinal = target.Voltage; }
            command.Code = command.Parameter == 0 ? (byte)0xFD
                : command.Parameter == 1 ? (byte)0xFC : (byte)0xFB;
            // Frequency is sent as its ordinal, while voltage and resistor ordinals are translated
            // through their id tables.
            command.Value = command.Parameter == 0 ? CtAutoSettings.VoltageIds[command.Ordinal]
                : command.Parameter == 1 ? (byte)command.Ordinal : CtAutoSettings.ResistorIds[command.Ordinal];
            awaiting = command; sentAt = now; acknowledgedFrames = 0;
            return command;
        }
    }
}
