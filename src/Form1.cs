/*
 * Runs the PC Auto measurement mode and the comparison feedback on this form, and tracks the USB
 * connection. Each received frame goes through ProcessPcAutoFrame. It stores a CtAutoTrace per
 * probe in pcAutoTraces. Channel-1 frames drive the range queue, the range search, the channel-2
 * probe and OPC handling. Channel-2 frames feed the scan history and the dual comparison. All
 * steps share the pcAuto* fields and the dualFrames epoch. StartPcAutoMode sends a probe-mode
 * command first, and no frame is judged until a device header confirms that mode. Connection
 * changes reset the receive session and stop Auto on the UI thread.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;

namespace PC_Scope
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Advances the channel-2 probe: 0 is idle, 1 waits on the probe range, 2 has queued the
        /// restore. It returns false only when idle, so callers compare only then. While the range
        /// queue is busy it returns true without stepping.
        /// </summary>
        private bool ServiceBProbe(CtAutoSettings current)
        {
            if (pcAutoBProbeStage == 0) return false;
            if (pcAutoQueue.Busy) return true;
            DateTime now = MeasurementNow;
            if (pcAutoBProbeStage == 1)
            {
                // The 900 ms clock starts on the first idle frame, not when the probe range was
                // queued. For example, with the first idle frame at t=1000 ms and no channel-2
                // history, the restore is queued at t=1900 ms.
                if (pcAutoBProbeAt == DateTime.MinValue) pcAutoBProbeAt = now;
                if (pcAutoHistory.HasB(now) ||
                    (now - pcAutoBProbeAt).TotalMilliseconds >= 900.0)
                {
                    pcAutoBProbeStage = 2;
                    pcAutoQueue.Begin(pcAutoBRestoreRange);
                }
                pcAutoComparisonStatus = "Auto: checking channel 2...";
            }
            else
            {
                // Stage 2 is reached only after the restore range has drained from the queue.
                // Recording current as the last settings keeps ProcessPcAutoFrame from treating
                // the restored range as a range change that would reset the search.
                pcAutoBProbeStage = 0;
                pcAutoLastSettings = current;
                pcAutoComparisonStatus = "Auto: restoring reference range...";
            }
            return true;
        }

        /// <summary>
        /// Feeds one result into pcAutoComparison, which is reset instead whenever comparison is
        /// off.
        /// </summary>
        private void CommitAutoScore(bool loaded, bool valid, double score,
            string source)
        {
            if (!ComparisonEnabled)
            {
                pcAutoComparison.Reset();
                return;
            }
            // A sound plays only when Update returns true and audio is checked. The score is
            // tested against the tolerance, inclusive: with tolerance 5, a score of 5.0 calls
            // onaySesi and 5.1 calls hataSesi.
            if (pcAutoComparison.Update(loaded, valid, score, source, MeasurementNow) &&
                cbAudio.Checked)
            {
                if (pcAutoComparison.Score <=
                    Convert.ToDouble(numericUpDownTolerans.Value)) onaySesi();
                else hataSesi();
            }
        }

        // A channel-2 peer only triggers a new verification after three
        // frames in a row with a coherent weak signal.
        private void CheckForNewWeakPeer(CtAutoTrace b)
        {
            DateTime now = MeasurementNow;
            if (!b.HasCoherentWeakSignal)
            {
                // Any frame without a coherent weak signal breaks the run of three.
                pcAutoWeakBFrames = 0;
                // After 200 ms of a truly absent peer, a returning load needs
                // a fresh verification.
                if (b.Loaded) pcAutoWeakBAbsentAt = DateTime.MinValue;
                else
                {
                    if (pcAutoWeakBAbsentAt == DateTime.MinValue)
                        pcAutoWeakBAbsentAt = now;
                    // The flag that blocks a repeat verification is cleared only after at least
                    // 200 ms of continuous absence. A shorter gap keeps the earlier verification.
                    if ((now - pcAutoWeakBAbsentAt).TotalMilliseconds >= 200.0)
                        pcAutoWeakBProbed = false;
                }
            }
            else
            {
                pcAutoWeakBAbsentAt = DateTime.MinValue;
                // Capped at 3, so the counter stays at the threshold during a long run instead of
                // growing.
                pcAutoWeakBFrames = Math.Min(3, pcAutoWeakBFrames + 1);
                // A new verification needs an earlier probe to have finished and no channel-2
                // history. Clearing pcAutoBProbeDone reopens the probe branch in CompareAutoDual.
                // pcAutoWeakBProbed limits this to one verification per appearance of the peer.
                if (pcAutoWeakBFrames >= 3 && !pcAutoWeakBProbed &&
                    pcAutoBProbeDone && !pcAutoHistory.HasB(now))
                {
                    pcAutoWeakBProbed = true;
                    pcAutoBProbeDone = false;
                    CtUsbDiagnostics.Record("Auto Dual: new coherent weak peer; verifying channel 2");
                }
            }
        }

        /// <summary>
        /// Scores probe 2 against probe 1 in Dual. It runs only when the search is locked, the
        /// queue is idle, no probe is running, and both traces come from the current settled epoch.
        /// </summary>
        private void CompareAutoDual(CtAutoSettings current)
        {
            if (!ComparisonEnabled) return;
            if (!pcAutoMode.Locked || pcAutoQueue.Busy ||
                pcAutoBProbeStage != 0 || !FreshPair(MeasurementNow)) return;
            CtAutoTrace a = pcAutoTraces[0];
            CtAutoTrace b = pcAutoTraces[1];
            if (!a.Loaded)
            {
                // A missing reference is committed as an unloaded result, so any latched score is
                // replaced.
                CommitAutoScore(false, false, 0.0, null);
                pcAutoComparisonStatus = "Connect reference to channel 1";
                return;
            }
            // Runs before the probe check, because it can clear pcAutoBProbeDone and so trigger
            // the probe below on the same frame.
            CheckForNewWeakPeer(b);
            // On a low resistor range an empty channel 2 cannot be told apart
            // from a weak load. Switch to a probe range, verify channel 2,
            // then restore the current range.
            if (!pcAutoBProbeDone && !pcAutoHistory.HasB(MeasurementNow) &&
                current.Resistor < 2 && a.Known && !b.Loaded)
            {
                // Setting pcAutoBProbeDone keeps the probe from repeating on every frame. Only
                // CheckForNewWeakPeer or ResetAutoEvidence clears it.
                pcAutoBProbeDone = true;
                pcAutoBProbeStage = 1;
                // Saved so ServiceBProbe can queue this range back once the probe range has been
                // checked.
                pcAutoBRestoreRange = current;
                // A coherent weak signal already counts as verified.
                if (b.HasCoherentWeakSignal) pcAutoWeakBProbed = true;
                // MinValue tells ServiceBProbe to start its 900 ms clock on its first idle frame.
                pcAutoBProbeAt = DateTime.MinValue;
                // The probe range comes from CtAutoSettings.Target. The comparison is reset, so no
                // score from the low range stays latched while the range differs.
                pcAutoQueue.Begin(CtAutoSettings.Target(2, 1, 2));
                pcAutoComparison.Reset();
                pcAutoComparisonStatus = "Auto: checking channel 2...";
                return;
            }
            double fallbackScore;
            string fallbackSource;
            // The history fallback is tried only when probe 2 is empty, unknown or a short. If it
            // yields no score, the direct comparison below runs.
            if ((!b.Loaded || !b.Known ||
                    b.Kind == CtEvidenceKind.Short) &&
                pcAutoHistory.Fallback(a, b, MeasurementNow,
                    out fallbackScore, out fallbackSource))
            {
                CommitAutoScore(true, true, fallbackScore, fallbackSource);
                return;
            }
            double score = 0.0;
            // Short-circuit evaluation: Score runs only when both probes are loaded. Any invalid
            // result is committed with score 0.
            bool valid = a.Loaded && b.Loaded && CtAutoCompareMath.Score(a, b, out score);
            if (!valid) score = 0.0;
            CommitAutoScore(a.Loaded && b.Loaded, valid, score,
                "Impedance difference");
            // The status is set after the commit. When probe 2 is empty, the commit above was made
            // with loaded false.
            pcAutoComparisonStatus = b.Loaded ? "Comparing channels..." :
                "Connect components to both channels";
        }

        private void ProcessAutoOpc(CtAutoTrace a, CtAutoSettings current)
        {
            // A reference captured on another range is not comparable, so
            // start over from the start range.
            if (pcAutoOpc.HasReference && !current.Same(pcAutoReferenceRange))
            {
                // A range mismatch clears the OPC reference and restarts the search from the start
                // range. Setting the last settings stops the later range-change check from
                // resetting again.
                ResetAutoEvidence(true);
                pcAutoMode.ResetSearch();
                pcAutoQueue.Begin(CtAutoSettings.StartRange);
                pcAutoLastSettings = current;
                return;
            }
            // The OPC state sees the frame as usable only while the search is locked and no range
            // change is queued.
            CtOpcAutoEvent ev = pcAutoOpc.Update(
                pcAutoMode.Locked && !pcAutoQueue.Busy, a.Unclipped,
                a.Loaded, MeasurementNow);
            if (ev == CtOpcAutoEvent.Capture)
            {
                // The captured reference is copied, 512 points per array, into the arrays that
                // channel-2 frames use as the probe-2 curve. pcAutoOpcReference keeps the trace
                // itself for scoring.
                Array.Copy(a.Voltage, Osc_Vars.CH21_Val, 512);
                Array.Copy(a.Current, Osc_Vars.CH22_Val, 512);
                // The capture range is recorded so the mismatch check at the top of this method
                // can detect a later range change.
                pcAutoReferenceRange = current;
                pcAutoComparison.Reset();
                pcAutoOpcReference = a;
                CtUsbDiagnostics.Record("Auto OPC reference captured; ranges frozen");
            }
            else if (ev == CtOpcAutoEvent.Cleared)
            {
                // A cleared reference restarts exactly like a range mismatch.
                ResetAutoEvidence(true);
                pcAutoMode.ResetSearch();
                pcAutoQueue.Begin(CtAutoSettings.StartRange);
                pcAutoLastSettings = current;
                return;
            }
            // Only flag 14, shown below as "Comparing channels...", produces a score. It compares
            // the live trace with the stored reference.
            if (pcAutoOpc.Flag == 14)
            {
                double score = 0.0;
                bool valid = a.Loaded && CtAutoCompareMath.Score(a, pcAutoOpcReference, out score);
                if (!valid) score = 0.0;
                CommitAutoScore(true, valid, score,
                    "Impedance difference");
            }
            // Flags below 12 mean the reference is still being captured. 12 asks to lift the
            // probe, and 13 asks for the test component.
            pcAutoComparisonStatus = pcAutoOpc.Flag < 12
                ? "Auto: capturing reference..."
                : pcAutoOpc.Flag == 12 ? "Reference ready; lift probe"
                : pcAutoOpc.Flag == 13 ? "Connect test component"
                : "Comparing channels...";
        }

        /// <summary>
        /// Shows the Auto result when Auto owns the comparison. A latched score sets the colour and
        /// text. Otherwise the label shows the first status that applies.
        /// </summary>
        private void RefreshAutoComparisonFeedback()
        {
            if (!ComparisonEnabled) { HideComparisonFeedback(); return; }
            labelHar.Visible = true;
            if (pcAutoComparison.Latched)
            {
                // Pass is score at or below the tolerance, which is the same rule as the sounds in
                // CommitAutoScore.
                panel1.BackColor = pcAutoComparison.Score <=
                    Convert.ToDouble(numericUpDownTolerans.Value) ? Color.Lime : Color.Red;
                string source = pcAutoComparison.Source ?? "Impedance difference";
                // One decimal place: a score of 3.46 with no source shows "Impedance difference :
                // %3.5".
                labelHar.Text = source + " : %" +
                    string.Format("{0:N1}", pcAutoComparison.Score);
            }
            else
            {
                panel1.BackColor = SystemColors.Control;
                // The checks run in order: a pending probe mode, then a busy range queue, then an
                // unlocked search, then the comparison status.
                labelHar.Text = pcAutoModePending ? "Auto: preparing probe mode..." :
                    pcAutoQueue.Busy ? "Auto: setting reference range..." :
                    !pcAutoMode.Locked ? "Auto: finding reference range..." :
                    pcAutoComparisonStatus;
            }
        }

        /// <summary>
        /// Each read calls measurementTime() anew, so one method can see slightly different times
        /// across reads.
        /// </summary>
        private DateTime MeasurementNow { get { return measurementTime(); } }

        private bool IsUsbConnected
        {
            get { return Device != null && Device.IsDeviceConnected; }
        }

        private bool IsLiveDualComparison
        {
            get
            {
                // Database mode rules out a live comparison, whatever the dual flags or radio
                // button say.
                return !checkBoxDB.Checked &&
                    (Osc_Vars.Dual_Mode == 1 || Osc_Vars.Dual_Mode2 == 1 || rb_dual.Checked);
            }
        }

        private bool BothLiveProbesLoaded
        {
            get
            {
                // Probe 1's curve is held in CH1_Val/CH2_Val and probe 2's in CH21_Val/CH22_Val.
                // Both pairs must show a load.
                return CtMeasurementMath.HasProbeLoad(Osc_Vars.CH1_Val, Osc_Vars.CH2_Val) &&
                    CtMeasurementMath.HasProbeLoad(Osc_Vars.CH21_Val, Osc_Vars.CH22_Val);
            }
        }

        /// <summary>
        /// Drops all per-session receive state, so the next session starts without a header, a live
        /// frame or a frame epoch.
        /// </summary>
        private void ResetReceiveSession()
        {
            databaseCurveFrame = null;
            toleranceSyncAttempted = false;
            // Atomic increment marking a new connection generation.
            Interlocked.Increment(ref updateConnectionGeneration);

            Osc_Vars.update_flag = false;
            Osc_Vars.update_available_flag = false;
            hasDeviceHeader = false;
            hasLiveFrame = false;
            Osc_Vars.Raw_Data_Index = 0;
            // Resetting the frame gate means no comparison is ready until new frames settle.
            dualFrames.Reset(MeasurementNow);
        }

        /// <summary>
        /// Posts the connection refresh to the UI thread. It does nothing once the form is closing,
        /// disposed or has no handle, because BeginInvoke needs a handle.
        /// </summary>
        private void RequestConnectionRefresh()
        {
            if (measurementClosing || IsDisposed || !IsHandleCreated)
                return;
            try
            {
                MethodInvoker refresh = delegate
                {
                    // Checked again inside the delegate, because the form can close between
                    // posting and running it.
                    if (measurementClosing || IsDisposed)
                        return;
                    // A connection change ends PC Auto mode.
                    if (pcAutoMode.Enabled)
                        StopPcAutoMode("Off", false);
                    // Auto is stopped before the controls are refreshed, so the UI shows the
                    // stopped state.
                    ApplyUsbConnectionState();
                    RefreshComparisonFeedback();
                    RefreshPcAutoModeState();
                };
                BeginInvoke(refresh);
            }
            catch (InvalidOperationException)
            {
                // The form closed before the invoke.
            }
        }

        private void DeviceOnDisconnected()
        {
            CtUsbDiagnostics.Record("HID disconnected event");
            // Session state is dropped at once. The UI refresh runs later on the UI thread.
            ResetReceiveSession();
            RequestConnectionRefresh();
        }

        private void DeviceCommunicationError(string message)
        {
            CtUsbDiagnostics.Record("HID read error: " + message);
        }

        private void ApplyUsbConnectionState()
        {
            // Logging, the status text and the session reset happen only when the state differs
            // from the one last shown. Enabling the controls happens on every call.
            bool connected = IsUsbConnected;
            if (displayedConnection != connected)
            {
                Debug.WriteLine("CT USB state: " +
                    (connected ? "connected" : "disconnected"));
                CtUsbDiagnostics.Record("UI connection state=" + connected);
                displayedConnection = connected;
                toolStripStatusLabel_Conn_Status.Text =
                    connected ? "Device Connected" : "Device Disconnected";
                toolStripStatusLabel_Conn_Status.BackColor = SystemColors.Control;
                if (!connected)
                {
                    // Close the update notes and drop the state of the lost
                    // session.
                    if (updateNotesWindow != null && !updateNotesWindow.IsDisposed)
                        updateNotesWindow.Close();
                    // The session is reset again here, so a disconnect detected by polling also
                    // drops the lost session.
                    ResetReceiveSession();
                    if (pcAutoMode.Enabled)
                        StopPcAutoMode("Off", false);
                }
            }
            tabControl1.Enabled = connected;
            chart1.Enabled = connected;
            button1.Enabled = connected;
            if (!connected)
                panel1.BackColor = SystemColors.Control;
            UpdateDatabaseCurveEditButton();
        }

        private CtFrameSettings CurrentFrameSettings()
        {
            // A nonzero Dual_Mode2 wins over Dual_Mode. ActualProbeMode uses the same rule.
            byte gain = Osc_Vars.Dual_Mode2 != 0 ?
                Osc_Vars.Dual_Mode2 : Osc_Vars.Dual_Mode;
            return new CtFrameSettings(Osc_Vars.CH1VoltDiv, Osc_Vars.TimeDiv,
                Osc_Vars.SelRes, gain, Osc_Vars.Scan, Osc_Vars.ScanF,
                Osc_Vars.CH2VoltDiv, Osc_Vars.TimeDiv2, Osc_Vars.packet);
        }

        /// <summary>
        /// Clears the shown result and its state: sesTimeout goes to 0, both sesFlag entries to 2,
        /// and every compare_result entry is cleared.
        /// </summary>
        private void ResetComparisonResult(string message = "")
        {
            sesTimeout = 0;
            Osc_Vars.sesFlag[0] = 2;
            Osc_Vars.sesFlag[1] = 2;
            Array.Clear(Osc_Vars.compare_result, 0, Osc_Vars.compare_result.Length);
            panel1.BackColor = SystemColors.Control;
            labelHar.Text = message;
        }

        private void RefreshComparisonFeedback()
        {
            // When Auto owns the comparison, its own feedback replaces the frame-gate logic below.
            if (!ComparisonEnabled) { HideComparisonFeedback(); return; }
            if (PcAutoOwnsComparison) { RefreshAutoComparisonFeedback(); return; }
            // A result shown for an earlier frame epoch is stale.
            int epoch = dualFrames.Epoch;
            // The reset happens once per new epoch, because the epoch is stored before the reset.
            if (displayedComparisonEpoch != epoch)
            {
                displayedComparisonEpoch = epoch;
                ResetComparisonResult();
            }

            bool ready = dualFrames.IsReady(MeasurementNow);
            // Three live-dual states are handled in order: not settled, settled but a probe is
            // empty, or settled with no result shown yet.
            if (IsLiveDualComparison && !ready)
            {
                // During a request transition the old curve is no longer
                // valid for this setting, and the new one has not arrived.
                if (dualWasReady)
                    ResetComparisonResult();
                panel1.BackColor = SystemColors.Control;
                labelHar.Visible = true;
                labelHar.Text = "Waiting for both channels / settling...";
                sesTimeout = 0;
            }
            else if (IsLiveDualComparison && !BothLiveProbesLoaded)
            {
                ResetComparisonResult("Connect components to both channels");
                labelHar.Visible = true;
            }
            else if (IsLiveDualComparison &&
                panel1.BackColor == SystemColors.Control)
            {
                labelHar.Visible = true;
                labelHar.Text = "Comparing channels...";
            }
            // Remembered for the next call, so a ready-to-waiting transition can be detected.
            dualWasReady = IsLiveDualComparison && ready;
        }

        private bool SendDeviceCommand(UsbHid.USB.Classes.Messaging.CommandMessage command)
        {
            // Returns false without sending when disconnected. BeginAutoComparison treats that as
            // a failure.
            if (!IsUsbConnected)
                return false;

            // A command that changes the measurement is announced to the frame gate before
            // sending, using its first parameter. Frames from the old setting then stop counting
            // as ready.
            if (command.Parameters != null && command.Parameters.Length > 0 &&
                CtFrameSettings.ChangesMeasurement(command.Command))
            {
                byte value = command.Parameters[0];
                dualFrames.Expect(command.Command, value, MeasurementNow);
                // Commands may come from a worker thread, which must not
                // touch WinForms controls directly.
                if (!InvokeRequired)
                    RefreshComparisonFeedback();
                if (!InvokeRequired)
                    UpdateDatabaseCurveEditButton();
            }
            bool sent = Device.SendMessage(command);
            if (!sent)
            {
                // The command code is logged as two hex digits, so 0xFF appears as "FF".
                Debug.WriteLine("CT USB command failed: " +
                    command.Command.ToString("X2"));
                CtUsbDiagnostics.Record("USB command failed: " +
                    command.Command.ToString("X2"));
            }
            return sent;
        }

        private void buttonPcAutoRestart_Click(object sender, EventArgs e)
        {
            StartPcAutoMode();
        }

        private bool PcAutoConnected()
        {
            // Only product ids 220 and 221 are accepted, and only after a device header has
            // arrived.
            return IsUsbConnected && hasDeviceHeader &&
                (Osc_Vars.product_id == 220 || Osc_Vars.product_id == 221);
        }

        private string PcAutoUnavailableReason()
        {
            // The checks run in order, and the first failing one gives the reason shown. Null
            // means Auto can run.
            if (checkBoxAT.Checked) return "Database Auto Test is on";
            if (checkBoxDB.Checked) return "Database Mode is on";
            if (!IsUsbConnected) return "Connect CT220S / CT221L";
            if (!hasDeviceHeader) return "Waiting for device settings";
            if (!PcAutoConnected()) return "Requires CT220S / CT221L";
            if (Osc_Vars.OV_sense != 0) return "High voltage detected";
            // A live frame must have arrived within the last 3 seconds.
            if (!hasLiveFrame || (MeasurementNow - pcAutoLastFrameAt).TotalSeconds > 3.0)
                return "Waiting for live data";
            // Scanning changes the range on its own.
            if (Osc_Vars.Scan != 0 || Osc_Vars.ScanF != 0 ||
                checkBoxScan.Checked || cbScanF.Checked) return "Turn Scan off";
            // The device's probe mode no longer matches the one Auto set.
            if (pcAutoMode.Enabled && !pcAutoModePending && ActualProbeMode != PcAutoPhysicalMode)
                return "Probe mode changed";
            // A state-only frame has no 512x2 sample array. Never apply or
            // judge it as a curve.
            if (Osc_Vars.packet != 32) return "Waiting for a full curve";
            return null;
        }

        private void checkBoxPcAuto_CheckedChanged(object sender, EventArgs e)
        {
            // UpdatePcAutoModeControls sets Checked itself. The guard keeps that from starting or
            // stopping Auto again.
            if (pcAutoRefreshingUi) return;
            if (checkBoxPcAuto.Checked) StartPcAutoMode();
            else StopPcAutoMode("Off", true);
        }

        private void StartPcAutoMode()
        {
            string whyUnavailable = PcAutoUnavailableReason();
            if (whyUnavailable != null)
            {
                // Stopping with the reason updates the checkbox and label, so an unavailable start
                // shows why.
                StopPcAutoMode(whyUnavailable, false);
                return;
            }
            pcAutoMode.Start();
            pcAutoQueue.Begin(CtAutoSettings.StartRange);
            // Null last settings mean the first range seen after the start is not treated as a
            // range change.
            pcAutoLastSettings = null;
            pcAutoStoppedReason = "Off";
            BeginAutoComparison();
            // BeginAutoComparison stops Auto if the probe-mode command fails, so the controls are
            // updated only when Auto is still on.
            if (!pcAutoMode.Enabled) return;
            UpdatePcAutoModeControls("Setting start range");
        }

        private void StopPcAutoMode(string reason, bool restoreOpc = false)
        {
            // Read before pcAutoMode.Stop, since this property depends on pcAutoMode.Enabled. Only
            // an uncheck of the Auto box passes restoreOpc as true.
            bool restoreOpcReference = PcAutoOwnsOpcReference;
            pcAutoMode.Stop();
            pcAutoQueue.Cancel();
            EndAutoComparison(restoreOpc, restoreOpcReference);
            pcAutoLastSettings = null;
            pcAutoStoppedReason = reason;
            UpdatePcAutoModeControls(reason);
        }

        private bool RestartAutoForProbeChange()
        {
            // Returns false when Auto is off, so the caller applies the probe change itself.
            // Otherwise Auto restarts and picks up the new radio-button mode.
            if (!pcAutoMode.Enabled) return false;
            StopPcAutoMode("Changing probe mode");
            StartPcAutoMode();
            return true;
        }

        private void UpdatePcAutoModeControls(string status)
        {
            if (checkBoxPcAuto == null) return;
            bool auto = pcAutoMode.Enabled;
            // While Auto is on, the status shows the mode Auto was started in, not the one the
            // device reports.
            byte mode = auto ? pcAutoProbeMode : ActualProbeMode;
            toolStripStatusLabel_DM.Text = (mode == 0 ? "Single Mode" :
                mode == 1 ? "Dual Mode" : "OPC Mode") + (auto ? " - Auto" : "");
            // The previous guard value is restored rather than set to false, so a nested call
            // keeps an outer guard in place.
            bool wasRefreshing = pcAutoRefreshingUi;
            pcAutoRefreshingUi = true;
            try
            {
                checkBoxPcAuto.Checked = auto;
                // The checkbox stays enabled while Auto runs, so it can be turned off even when
                // Auto would not be allowed to start.
                checkBoxPcAuto.Enabled = auto || PcAutoUnavailableReason() == null;
            }
            finally { pcAutoRefreshingUi = wasRefreshing; }
            labelPcAuto.Text = status;
            // Dark green means locked with an idle queue. Dark blue means Auto is still searching
            // or settling.
            labelPcAuto.ForeColor = auto ? ((pcAutoMode.Locked && !pcAutoQueue.Busy) ?
                Color.DarkGreen : Color.DarkBlue) : SystemColors.ControlText;
            buttonPcAutoRestart.Enabled = auto;
            // The manual setting groups are locked while Auto drives the ranges.
            groupBox1.Enabled = !auto;
            groupBox4.Enabled = !auto;
            groupBox5.Enabled = !auto;
            groupBox3.Enabled = !checkBoxDB.Checked;
            // Leaving Database Mode must remain possible while PC Auto is on.
            checkBoxDB.Enabled = true;
            UpdateDatabaseCurveEditButton();
        }

        private void RefreshPcAutoModeState()
        {
            if (checkBoxPcAuto == null) return;
            // Stop causes are checked in order: unavailability, then 3 s without a probe-mode
            // confirmation, then a range-queue timeout. Otherwise only the controls are refreshed.
            string whyUnavailable = PcAutoUnavailableReason();
            if (pcAutoMode.Enabled && whyUnavailable != null)
                StopPcAutoMode(whyUnavailable);
            else if (pcAutoMode.Enabled && pcAutoModePending &&
                (MeasurementNow - pcAutoModeSentAt).TotalSeconds >= 3.0)
                StopPcAutoMode("No probe-mode confirmation");
            else if (pcAutoMode.Enabled && pcAutoQueue.TimedOut(MeasurementNow))
                StopPcAutoMode("No range confirmation");
            else UpdatePcAutoModeControls(pcAutoMode.Enabled ? (pcAutoQueue.Busy ?
                "Waiting for range / settling" : pcAutoMode.Status) :
                (whyUnavailable ?? pcAutoStoppedReason));
        }

        private void ProcessPcAutoFrame()
        {
            byte ch = Osc_Vars.Dual_Channel;
            // Only channel-1 frames update the time that PcAutoUnavailableReason checks against
            // its 3 s live-data limit.
            if (ch == 0) pcAutoLastFrameAt = MeasurementNow;
            // This may stop Auto, which is why Enabled is checked again right after.
            RefreshPcAutoModeState();
            if (!pcAutoMode.Enabled) return;
            if (!AutoPhysicalModeReady())
            {
                // Never step the range search until the frames match the
                // requested probe mode.
                UpdatePcAutoModeControls("Waiting for probe mode");
                return;
            }
            CtAutoSettings current = CtAutoSettings.FromDevice(
                Osc_Vars.CH1VoltDiv, Osc_Vars.TimeDiv, Osc_Vars.SelRes);
            // A device setting that CtAutoSettings cannot map stops Auto.
            if (current == null) { StopPcAutoMode("Unsupported range"); return; }

            try
            {
                // Channels above 1 are ignored, because pcAutoTraces holds only the two probes.
                if (ch > 1) return;
                // Probe 1 reads CH1_Val/CH2_Val and probe 2 reads CH21_Val/CH22_Val. The epoch
                // stored with the trace lets FreshPair match the two probes.
                CtAutoTrace trace = new CtAutoTrace(ch == 0 ? Osc_Vars.CH1_Val :
                    Osc_Vars.CH21_Val, ch == 0 ? Osc_Vars.CH2_Val :
                    Osc_Vars.CH22_Val, current,
                    Osc_Vars.out_resistor * 1000.0, MeasurementNow, assemblingEpoch);
                pcAutoTraces[ch] = trace;
                ObserveAutoEvidence(ch);
                // Channel-2 frames only serve the channel-2 check and the
                // comparison; the range search runs on channel-1 frames.
                if (ch != 0)
                {
                    // On probe-2 frames the dual comparison runs only when no channel-2 probe is
                    // pending.
                    if (!ServiceBProbe(current)) CompareAutoDual(current);
                    UpdatePcAutoModeControls(pcAutoQueue.Busy ?
                        "Waiting for range / settling" : pcAutoMode.Status);
                    return;
                }
                // Settling frames are not judged, so the search never evaluates a range that is
                // still changing.
                bool settling = ProgressAutoQueue(current);
                if (settling)
                {
                    UpdatePcAutoModeControls("Waiting for range / settling");
                    return;
                }
                // Runs after the range queue has drained.
                if (ServiceBProbe(current))
                {
                    UpdatePcAutoModeControls("Checking channel 2");
                    return;
                }
                // With an OPC reference held, the range search is skipped, so the ranges stay
                // frozen at the capture range.
                if (PcAutoOwnsOpcReference && pcAutoOpc.HasReference)
                {
                    ProcessAutoOpc(trace, current);
                    UpdatePcAutoModeControls(pcAutoComparisonStatus);
                    return;
                }

                // A range change restarts the search and drops the evidence
                // gathered on the previous range.
                if (pcAutoLastSettings != null && !pcAutoLastSettings.Same(current))
                {
                    pcAutoMode.ResetSearch();
                    ResetAutoEvidence(PcAutoOwnsOpcReference);
                }
                pcAutoLastSettings = current;

                // In Dual the search waits on its first range until probe 2 has settled there.
                if (WaitForInitialB())
                {
                    UpdatePcAutoModeControls("Checking channel 2");
                    return;
                }
                // Evaluate returns a new range to queue, or null to stay on the current one.
                CtAutoSettings target = pcAutoMode.Evaluate(trace.Sample, current);
                // Losing the lock drops the evidence gathered while locked.
                if (pcAutoWasLocked && !pcAutoMode.Locked) ResetAutoEvidence(PcAutoOwnsOpcReference);
                pcAutoWasLocked = pcAutoMode.Locked;
                if (target != null)
                {
                    pcAutoQueue.Begin(target);
                    // A queued range change resets the comparison, so no score from the old range
                    // stays shown.
                    pcAutoComparison.Reset();
                }
                // OPC is handled by Auto for probe mode 2, and the dual comparison for mode 1.
                // Single mode has no comparison.
                if (pcAutoProbeMode == 2) ProcessAutoOpc(trace, current);
                else if (pcAutoProbeMode == 1) CompareAutoDual(current);
                UpdatePcAutoModeControls(pcAutoMode.Status);
            }
            catch (Exception ex)
            {
                // Any exception during frame processing stops Auto instead of leaving it
                // half-updated.
                Debug.WriteLine("PC Auto Mode: " + ex.Message);
                StopPcAutoMode("Auto measurement stopped");
            }
        }

        /// <summary>
        /// The probe stage runs 0 to 2, as in ServiceBProbe. The weak-frame count runs 0 to 3, as
        /// in CheckForNewWeakPeer.
        /// </summary>
        private int pcAutoBProbeStage, pcAutoWeakBFrames;
        /// <summary>
        /// DateTime.MinValue in the first two clocks means not started.
        /// </summary>
        private DateTime pcAutoBProbeAt, pcAutoWeakBAbsentAt, pcAutoModeSentAt;
        private CtAutoSettings pcAutoBRestoreRange, pcAutoReferenceRange;
        private bool pcAutoBProbeDone, pcAutoWeakBProbed, pcAutoModePending, pcAutoWasLocked, pcAutoInitialBSeen;
        private CtAutoTrace pcAutoOpcReference;
        // The probe mode Auto was started in: 0 single, 1 dual, 2 OPC.
        private byte pcAutoProbeMode;

        /// <summary>
        /// Auto owns the comparison display only in Dual or OPC.
        /// </summary>
        private bool PcAutoOwnsComparison { get { return pcAutoMode.Enabled && pcAutoProbeMode != 0; } }

        /// <summary>
        /// Only OPC Auto holds a reference of its own.
        /// </summary>
        private bool PcAutoOwnsOpcReference { get { return pcAutoMode.Enabled && pcAutoProbeMode == 2; } }

        // The device's probe mode from the last header. As in CurrentFrameSettings, a nonzero
        // Dual_Mode2 takes precedence.
        private byte ActualProbeMode
        {
            // The same precedence as in CurrentFrameSettings.
            get { return Osc_Vars.Dual_Mode2 != 0 ? Osc_Vars.Dual_Mode2 : Osc_Vars.Dual_Mode; }
        }

        // Auto runs OPC itself on single-probe frames, so only Dual puts the device in another mode.
        private byte PcAutoPhysicalMode { get { return pcAutoProbeMode == 1 ? (byte)1 : (byte)0; } }

        private bool AutoPhysicalModeReady()
        {
            // A header that reports the requested mode confirms it.
            if (pcAutoModePending && ActualProbeMode == PcAutoPhysicalMode) pcAutoModePending = false;
            return !pcAutoModePending;
        }

        private void BeginAutoComparison()
        {
            // The Auto probe mode comes from the radio buttons: OPC 2, Dual 1, otherwise 0.
            pcAutoProbeMode = (byte)(rb_opc.Checked ? 2 : rb_dual.Checked ? 1 : 0);
            pcAutoWasLocked = pcAutoInitialBSeen = false;
            ResetAutoEvidence(true);
            // Sent even when the last header already shows the mode, since that header may predate
            // a change still on its way. Until a header confirms the mode no frame is judged, and
            // RefreshPcAutoModeState stops Auto after 3 s without it.
            pcAutoModeSentAt = MeasurementNow;
            // Pending reflects whether the send succeeded. A failed send stops Auto at once.
            pcAutoModePending = SendDeviceCommand(new UsbHid.USB.Classes.Messaging.CommandMessage(0xFF, new byte[] { PcAutoPhysicalMode }));
            if (!pcAutoModePending) StopPcAutoMode("USB command failed");
        }

        private void EndAutoComparison(bool restoreOpc, bool restoreOpcReference)
        {
            pcAutoModePending = false;
            ResetAutoEvidence(true);
            // A comparison result is shown only when Auto owned the comparison, so only then is it
            // cleared.
            if (pcAutoProbeMode != 0) ResetComparisonResult();
            // Auto ran OPC on single-probe frames. Turning Auto off hands OPC back to the device.
            if (restoreOpc && restoreOpcReference)
                SendDeviceCommand(new UsbHid.USB.Classes.Messaging.CommandMessage(0xFF, new byte[] { 2 }));
        }

        private void SetAutoProbeDisplay()
        {
            // The probe buttons show the mode Auto was started in, not the device's.
            if (pcAutoProbeMode == 1) rb_dual.Checked = true;
            else if (pcAutoProbeMode == 2) rb_opc.Checked = true;
            else rb_single.Checked = true;
        }

        /// <summary>
        /// Clears the comparison, the scan history and every channel-2 probe field, so the next
        /// probe can start fresh.
        /// </summary>
        private void ResetAutoEvidence(bool opc)
        {
            pcAutoComparison.Reset();
            pcAutoHistory.Reset();
            pcAutoBProbeStage = pcAutoWeakBFrames = 0;
            pcAutoBProbeDone = pcAutoWeakBProbed = false;
            pcAutoBProbeAt = pcAutoWeakBAbsentAt = DateTime.MinValue;
            // With opc the OPC reference and its range go too.
            if (!opc) return;
            pcAutoOpc.Reset();
            pcAutoOpcReference = null;
            pcAutoReferenceRange = null;
        }

        private void ObserveAutoEvidence(byte channel)
        {
            // Probe 2's traces from settled frames go into the scan history.
            if (channel == 1 && pcAutoProbeMode == 1 && dualFrames.IsChannelReady(1, MeasurementNow))
                pcAutoHistory.ObserveB(pcAutoTraces[1]);
        }

        private bool FreshPair(DateTime now)
        {
            // Both probes' latest traces come from the frame gate's current, settled epoch.
            CtAutoTrace a = pcAutoTraces[0], b = pcAutoTraces[1];
            // A null trace means that probe has not delivered a frame yet. The equal epochs show
            // both traces come from the same settled setting.
            return a != null && b != null && dualFrames.IsReady(now) &&
                a.Epoch == dualFrames.Epoch && b.Epoch == a.Epoch;
        }

        private bool WaitForInitialB()
        {
            // In Dual the search holds on its first range until probe 2 has settled there, so the
            // scan history starts with probe 2 on the start range.
            if (pcAutoProbeMode != 1 || pcAutoInitialBSeen) return false;
            pcAutoInitialBSeen = dualFrames.IsChannelReady(1, MeasurementNow);
            // Returns true while waiting, so ProcessPcAutoFrame shows "Checking channel 2" and
            // skips the search.
            return !pcAutoInitialBSeen;
        }
    }
}
