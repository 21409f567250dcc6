/*
 * Drives a USB HID blower controller from a WPF window. It finds the device by vendor and product
 * ID, opens its HID stream, and exchanges short ASCII commands and replies in reports sized to the
 * device's maximum report length. A firmware-info reply verifies the connection, and flip,
 * airflow-diversion, serial and rollback queries then decide which controls the firmware supports.
 * Each request/response pair runs under one non-reentrant semaphore, and the helper readers assume
 * their caller already holds it. Busy flags, checked at the top of handlers and in
 * UpdateControlStates, keep connection checks, firmware transfer, rollback, recovery and the timed
 * direction test from overlapping. A firmware update streams the image in sequenced, CRC-protected
 * packets, each acknowledged before the next is sent, and then reconnects after the device
 * restarts.
 */
using HidSharp;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Wind_Simulator
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Only HID interfaces that match both this vendor ID and the product ID below are
        /// considered by the presence check and the open path.
        /// </summary>
        private const int AeroShiftVid = 0x303A;
        private const int AeroShiftPid = 0x83CB;
        /// <summary>
        /// Written as byte 0 of every output report, for both commands and firmware packets;
        /// replies are read with their first byte skipped.
        /// </summary>
        private const byte HidReportId = 0x06;

        // Firmware transfer protocol constants.
        private const byte FirmwarePacketMagic = 0xA5;
        /// <summary>
        /// This is the space left in a 64-byte report after the report ID, magic, two sequence
        /// bytes, count byte and two CRC bytes: 64 - 7 = 57, so the payload fills bytes 5 through
        /// 61. The device may ask for less in its FWREADY reply, never more.
        /// </summary>
        private const int FirmwarePayloadSize = 57;
        /// <summary>
        /// 0x300000 is 3,145,728 bytes; larger files are rejected both when selected and again when
        /// the update starts.
        /// </summary>
        private const int MaximumFirmwareSize = 0x300000;
        /// <summary>
        /// Total attempts per packet, counting the first send, not extra tries after it.
        /// </summary>
        private const int MaximumPacketRetries = 3;

        // Serializes request/response I/O.
        private readonly SemaphoreSlim _ioLock = new SemaphoreSlim(1, 1);

        // Background hot-plug monitor (polls at a low rate).
        private readonly DispatcherTimer _usbMonitor = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        
        /// <summary>
        /// Re-entrancy guard for CheckControllerPresence, which both the two-second timer and HID
        /// change events can start while an earlier check is still awaiting.
        /// </summary>
        private bool _presenceCheckInProgress = false;
        /// <summary>
        /// Set by ConnectToController before it waits for the I/O lock, so presence checks and the
        /// refresh button stand down for the whole attempt.
        /// </summary>
        private bool _connectionInProgress = false;
        /// <summary>
        /// Set while ReconnectAfterFirmwareOperation polls for the restarted device; blocks
        /// presence checks, manual connects and the refresh button so only one reconnect loop runs.
        /// </summary>
        private bool _firmwareRecoveryInProgress = false;

        // Track a verified AeroShift interface, including its HID endpoint.
        private HidDevice? _device = null;
        /// <summary>
        /// TryOpenController and CloseCurrentStream keep this and _device either both set or both
        /// null.
        /// </summary>
        private HidStream? _stream = null;

        // Firmware update state.
        private string? _selectedFirmwarePath = null;
        /// <summary>
        /// This flag and the rollback, direction, air-config and verified flags are filled from the
        /// device's replies during TryOpenAndVerifyController. ClearConnectionDetails resets them,
        /// so each reconnect starts with nothing supported.
        /// </summary>
        private bool _firmwareUpdaterSupported = false;
        /// <summary>
        /// Covers both updates and rollbacks; it is set before awaiting the I/O lock, so other
        /// handlers back off while the transfer waits its turn.
        /// </summary>
        private bool _firmwareUpdateInProgress = false;
        private bool _rollbackAvailable = false;
        private bool _directionControlsSupported = false;
        /// <summary>
        /// True for the five-second window after the device confirms a direction test. The I/O lock
        /// is not held in that window, so this flag is what keeps other commands and connection
        /// checks away.
        /// </summary>
        private bool _airflowTestInProgress = false;
        /// <summary>
        /// Suppresses the flip checkbox's Checked/Unchecked handlers while code rather than the
        /// user changes IsChecked; otherwise that change would send SETFLIP back to the device.
        /// </summary>
        private bool _updatingFlipUi = false;
        /// <summary>
        /// The last flip value the device reported or confirmed; the checkbox is reset to it
        /// whenever a save is refused or fails.
        /// </summary>
        private bool _lastKnownFlipSides = false;
        /// <summary>
        /// Set first in the Closing handler so events and timer ticks already queued return without
        /// starting new device I/O.
        /// </summary>
        private bool _closingApp = false;
        /// <summary>
        /// True only after a well-formed FWINFO reply; without it TryOpenAndVerifyController drops
        /// the stream and the connected badge stays hidden.
        /// </summary>
        private bool _firmwareInfoVerified = false;
        /// <summary>
        /// Set from the firmware version in FWINFO (1.2.0 or newer), and cleared again if the
        /// AIRCFG query or its reply fails.
        /// </summary>
        private bool _airConfigSupported = false;
        /// <summary>
        /// Set while ReadAirConfig writes device values into the controls, so the change events
        /// this raises don't queue a save of the values just read.
        /// </summary>
        private bool _loadingAirConfig = false;
        /// <summary>
        /// Every air-config control change restarts this timer; its tick stops it and saves once,
        /// so a burst of changes within 450 ms becomes a single AIRCFG write with the final values.
        /// </summary>
        private readonly DispatcherTimer _airConfigDebounce = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(450)
        };

        /// <summary>
        /// Wires every UI event to its handler; nothing touches the device until Loaded, where the
        /// first presence check runs.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // The timer keeps polling alongside HID change notifications; a check is cheap while
            // the open device is still listed.
            _usbMonitor.Tick += async (_, _) => await CheckControllerPresence();

            Loaded += async (_, _) =>
            {
                DeviceList.Local.Changed += OnHidDeviceListChanged;
                _usbMonitor.Start();
                // Hot-plug events and the timer both lead to CheckControllerPresence; this call
                // connects at once instead of waiting for the first tick.
                await CheckControllerPresence();
            };
            Closing += (_, _) =>
            {
                // The flag is set first so queued handlers bail out; the timers are stopped and
                // the event unsubscribed before the stream closes, so no later tick or event
                // starts a new connection.
                _closingApp = true;
                _airConfigDebounce.Stop();
                _usbMonitor.Stop();
                DeviceList.Local.Changed -= OnHidDeviceListChanged;
                CloseCurrentStream();
            };

            // Each command string carries its own newline terminator, and the side name must match
            // the TEST:<side> reply that RunAirflowTest expects.
            TestLeftButton.Click += async (_, _) => await RunAirflowTest("TESTLEFT\n", "LEFT");
            TestRightButton.Click += async (_, _) => await RunAirflowTest("TESTRIGHT\n", "RIGHT");
            // Setting IsChecked in code raises these events too, so the _updatingFlipUi guard is
            // needed.
            FlipSidesCheckBox.Checked += async (_, _) => { if (!_updatingFlipUi) await SaveFlipSides(); };
            FlipSidesCheckBox.Unchecked += async (_, _) => { if (!_updatingFlipUi) await SaveFlipSides(); };
            // These buttons only toggle the checkbox; its Checked/Unchecked handlers do the device
            // I/O.
            StartBlowerButton.Click += (_, _) => ConstantBlowerCheckBox.IsChecked = true;
            StopBlowerButton.Click += (_, _) => ConstantBlowerCheckBox.IsChecked = false;
            ConstantBlowerCheckBox.Checked += async (_, _) => { ConstantBlowerSlider.IsEnabled = true; await SetConstantBlower(); };
            // Zeroing the slider before disabling it raises ValueChanged, but that handler sends
            // nothing because the checkbox is already unchecked, so only the FANOFF from
            // SetConstantBlower goes out.
            ConstantBlowerCheckBox.Unchecked += async (_, _) => { ConstantBlowerSlider.Value = 0; ConstantBlowerSlider.IsEnabled = false; await SetConstantBlower(); };
            // A command is sent on every slider change, with no debounce, and each one waits its
            // turn on the I/O lock.
            ConstantBlowerSlider.ValueChanged += async (_, _) => { if (ConstantBlowerCheckBox.IsChecked == true) await SetConstantBlower(); };

            // Persist airflow-diversion settings after a short pause, so dragging the
            // slider produces one save instead of one per change.
            _airConfigDebounce.Tick += async (_, _) => { _airConfigDebounce.Stop(); await SaveAirConfig(); };
            // QueueAirConfigSave also refreshes whether the offset slider is usable, so checkbox
            // changes update it immediately.
            OffsetDiversionCheckBox.Checked += (_, _) => QueueAirConfigSave();
            OffsetDiversionCheckBox.Unchecked += (_, _) => QueueAirConfigSave();
            DisableCorneringCheckBox.Checked += (_, _) => QueueAirConfigSave();
            DisableCorneringCheckBox.Unchecked += (_, _) => QueueAirConfigSave();
            DiversionOffsetSlider.ValueChanged += (_, _) => { if (DiversionOffsetSlider != null) QueueAirConfigSave(); };

            // Ignored while firmware work or a direction test is running; ConnectToController
            // itself also refuses during firmware work but not during a test.
            RefreshConnectionButton.Click += async (_, _) =>
            {
                if (_firmwareUpdateInProgress || _firmwareRecoveryInProgress || _airflowTestInProgress) return;
                await ConnectToController();
            };
            // Setting the slider to zero raises ValueChanged, which queues the save through the
            // debounce timer.
            CenterOffsetButton.Click += (_, _) =>
            {
                if (!_airConfigSupported || _loadingAirConfig || _firmwareUpdateInProgress || _airflowTestInProgress) return;
                DiversionOffsetSlider.Value = 0;
            };

            SelectFirmwareButton.Click += (_, _) => SelectFirmwareFile();
            UpdateFirmwareButton.Click += async (_, _) => await UpdateFirmware();
            RollbackFirmwareButton.Click += async (_, _) => await RollbackFirmware();

            // Everything device-related starts disabled because _stream is still null.
            UpdateControlStates();
        }

        /// <summary>
        /// Sends one test command. If the device answers TEST:&lt;side&gt;, the method holds
        /// _airflowTestInProgress for five seconds timed locally; no completion message is read
        /// from the device.
        /// </summary>
        private async Task RunAirflowTest(string command, string side)
        {
            if (_stream == null)
            {
                DirectionStatusText.Text = "Controller not connected.";
                return;
            }

            if (!_directionControlsSupported)
            {
                DirectionStatusText.Text = "Direction testing is not supported by this firmware.";
                return;
            }

            if (_firmwareUpdateInProgress || _airflowTestInProgress)
                return;

            // A test is refused while the constant blower is on; UpdateControlStates also disables
            // the test buttons in that state.
            if (ConstantBlowerCheckBox.IsChecked == true)
            {
                DirectionStatusText.Text = "Turn off Constant Blower before running a direction test.";
                return;
            }

            bool testStarted = false;
            // The lock covers only the command and its reply; it is released before the
            // five-second wait so it isn't held idle.
            await _ioLock.WaitAsync();
            try
            {
                DirectionStatusText.Text = $"Starting {side.ToLowerInvariant()} airflow test...";
                await SendCommand(command);
                string response = await ReadResponse();

                // The reply is compared case-insensitively, so TESTLEFT expects TEST:LEFT;
                // TEST:BUSY means the device is already running a test.
                if (response.Equals($"TEST:{side}", StringComparison.OrdinalIgnoreCase))
                {
                    _airflowTestInProgress = true;
                    testStarted = true;
                    DirectionStatusText.Text = $"Testing {side.ToLowerInvariant()} airflow for 5 seconds...";
                }
                else if (response.Equals("TEST:BUSY", StringComparison.OrdinalIgnoreCase))
                {
                    DirectionStatusText.Text = "A direction test is already running.";
                }
                else
                {
                    DirectionStatusText.Text = "Controller did not confirm the direction test.";
                }
            }
            catch (Exception ex)
            {
                DirectionStatusText.Text = "Direction test failed: " + ex.Message;
            }
            finally
            {
                _ioLock.Release();
                // This runs after the flag may have been set above, so the controls disable for
                // the test window.
                UpdateControlStates();
            }

            // Failed, refused and unconfirmed tests end here and leave their status message
            // showing.
            if (!testStarted)
                return;

            try
            {
                // Only a local wait; nothing is read from the device meanwhile. Other handlers
                // check the flag rather than the lock.
                await Task.Delay(5000);
            }
            finally
            {
                // finally makes sure the flag clears and the controls come back whatever happens
                // during the wait.
                _airflowTestInProgress = false;
                DirectionStatusText.Text = $"{side.ToLowerInvariant()} airflow test complete.";
                UpdateControlStates();
            }
        }

        /// <summary>
        /// The caller holds the I/O lock. Direction support counts as absent until a FLIP: reply
        /// arrives; any other reply, or an exception, leaves it false.
        /// </summary>
        private async Task ReadFlipSides()
        {
            _directionControlsSupported = false;
            if (_stream == null)
                return;

            try
            {
                await SendCommand("GETFLIP\n");
                string response = await ReadResponse();

                if (response.StartsWith("FLIP:", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the exact text 1 after the prefix means flipped: FLIP:1 gives true,
                    // while FLIP:0 or anything else gives false.
                    bool flip = response.Substring(5).Trim() == "1";
                    _lastKnownFlipSides = flip;
                    // The guard keeps this checkbox change from calling SaveFlipSides and sending
                    // the value straight back.
                    _updatingFlipUi = true;
                    try
                    {
                        FlipSidesCheckBox.IsChecked = flip;
                    }
                    finally
                    {
                        _updatingFlipUi = false;
                    }
                    _directionControlsSupported = true;
                    DirectionStatusText.Text = flip ? "Left / right output is flipped." : "Standard left / right output.";
                }
                else
                {
                    DirectionStatusText.Text = "Direction controls are not supported by this firmware.";
                }
            }
            catch
            {
                DirectionStatusText.Text = "Direction controls are not supported by this firmware.";
            }
        }

        /// <summary>
        /// Every early exit and every unconfirmed save reverts the checkbox to _lastKnownFlipSides,
        /// so the UI doesn't keep a setting the device hasn't accepted.
        /// </summary>
        private async Task SaveFlipSides()
        {
            if (_stream == null)
            {
                DirectionStatusText.Text = "Controller not connected.";
                RestoreLastKnownFlipSetting();
                return;
            }

            if (!_directionControlsSupported)
            {
                RestoreLastKnownFlipSetting();
                return;
            }

            if (_firmwareUpdateInProgress || _airflowTestInProgress)
            {
                RestoreLastKnownFlipSetting();
                return;
            }

            // Read before awaiting the lock, which captures the value the user just set.
            bool requestedFlip = FlipSidesCheckBox.IsChecked == true;
            await _ioLock.WaitAsync();
            try
            {
                // Disabled for the round trip so a second click can't queue another save;
                // UpdateControlStates in finally enables it again.
                FlipSidesCheckBox.IsEnabled = false;
                DirectionStatusText.Text = "Saving direction setting...";
                await SendCommand(requestedFlip ? "SETFLIP:1\n" : "SETFLIP:0\n");
                string response = await ReadResponse();

                // Any OK:FLIP: reply counts as confirmation; the value after the prefix isn't
                // compared with the request.
                if (response.StartsWith("OK:FLIP:", StringComparison.OrdinalIgnoreCase))
                {
                    _lastKnownFlipSides = requestedFlip;
                    DirectionStatusText.Text = requestedFlip ? "Left / right output is flipped." : "Standard left / right output.";
                    // Returning inside try still runs finally, which releases the lock.
                    return;
                }

                DirectionStatusText.Text = "Controller did not confirm the direction setting.";
                RestoreLastKnownFlipSetting();
            }
            catch (Exception ex)
            {
                DirectionStatusText.Text = "Could not save direction setting: " + ex.Message;
                RestoreLastKnownFlipSetting();
            }
            finally
            {
                _ioLock.Release();
                UpdateControlStates();
            }
        }

        /// <summary>
        /// Sets the checkbox under _updatingFlipUi so the Checked/Unchecked handlers skip saving;
        /// the try/finally clears the guard even if the assignment throws.
        /// </summary>
        private void RestoreLastKnownFlipSetting()
        {
            _updatingFlipUi = true;
            try
            {
                FlipSidesCheckBox.IsChecked = _lastKnownFlipSides;
            }
            finally
            {
                _updatingFlipUi = false;
            }
        }

        /// <summary>
        /// Sends SETFAN:&lt;percent&gt; while the checkbox is checked and FANOFF otherwise, and
        /// treats any reply starting with FAN: as confirmation.
        /// </summary>
        private async Task SetConstantBlower()
        {
            if (_stream == null)
            {
                ConstantBlowerStatusText.Text = "Controller not connected.";
                return;
            }

            // Skipped without a status message while firmware work or a test is running.
            if (_firmwareUpdateInProgress || _airflowTestInProgress)
                return;

            bool manualMode = ConstantBlowerCheckBox.IsChecked == true;
            // The slider value is rounded to the nearest whole number, so 42.6 becomes SETFAN:43.
            int airflow = (int)Math.Round(ConstantBlowerSlider.Value);

            await _ioLock.WaitAsync();
            try
            {
                if (manualMode)
                    await SendCommand($"SETFAN:{airflow}\n");
                else
                    await SendCommand("FANOFF\n");

                string response = await ReadResponse();
                if (response.StartsWith("FAN:", StringComparison.OrdinalIgnoreCase))
                {
                    ConstantBlowerStatusText.Text = manualMode
                        ? $"Constant blower: {airflow}%"
                        : "Constant blower off — SimHub control active";
                }
                else
                {
                    ConstantBlowerStatusText.Text = "Controller did not confirm blower setting.";
                }
            }
            catch (Exception ex)
            {
                ConstantBlowerStatusText.Text = "Blower control failed: " + ex.Message;
            }
            finally
            {
                _ioLock.Release();
                UpdateControlStates();
            }
        }                        

        /// <summary>
        /// Called by HidSharp when any HID device is added or removed system-wide.
        /// HidSharp exposes no VID/PID filter on this event, so the notification is
        /// simply marshalled onto the UI thread and the targeted scan filters from there.
        /// </summary>
        private void OnHidDeviceListChanged(object? sender, DeviceListChangedEventArgs e)
        {
            // Returns once closing has begun, so no check is queued on a dispatcher that is
            // shutting down.
            if (_closingApp || Dispatcher.HasShutdownStarted)
                return;

            // The returned task is discarded; CheckControllerPresence catches its own exceptions.
            Dispatcher.BeginInvoke(new Action(() => { _ = CheckControllerPresence(); }));
        }

        /// <summary>
        /// Reconciles current stream state with the live HID topology.
        /// Cheap while connected (a simple property match); performs a bounded
        /// lock-guarded reconnect attempt when the device is absent. Re-entrancy
        /// guarded so a second notification arriving mid-attempt is a no-op.
        /// </summary>
        private async Task CheckControllerPresence()
        {
            // If another operation owns the device this is a no-op, and the timer tries again two
            // seconds later.
            if (_closingApp || _presenceCheckInProgress || _connectionInProgress ||
                _firmwareUpdateInProgress || _firmwareRecoveryInProgress || _airflowTestInProgress)
                return;

            _presenceCheckInProgress = true;
            try
            {
                // Enumeration returns only interfaces with the target IDs; the path comparison
                // below decides whether the open device is still present.
                var devices = DeviceList.Local
                    .GetHidDevices(AeroShiftVid, AeroShiftPid)
                    .ToList();

                if (_stream != null)
                {
                    // Paths are compared case-insensitively, and an open stream with a null
                    // _device counts as gone.
                    bool streamStillPresent = _device != null &&
                        devices.Any(d => string.Equals(d.DevicePath, _device.DevicePath,
                            StringComparison.OrdinalIgnoreCase));

                    if (streamStillPresent)
                        return;

                    // The lock is taken so the stream isn't disposed under a command in flight. It
                    // is released before ConnectToController, which acquires it itself and would
                    // wait forever on the non-reentrant semaphore if it were still held.
                    await _ioLock.WaitAsync();
                    try
                    {
                        CloseCurrentStream();
                        ClearConnectionDetails();
                        StatusText.Text = "Controller not found";
                        UpdateControlStates();
                    }
                    finally
                    {
                        _ioLock.Release();
                    }
                }

                // If the old path vanished but another matching interface is listed, a full
                // connect and verification follows.
                if (devices.Count > 0)
                    await ConnectToController();
                // Otherwise: nothing present and nothing open; remain idle.
            }
            catch (Exception)
            {
            }
            finally
            {
                // Cleared in finally so an exception during the check can't leave every later
                // check skipped.
                _presenceCheckInProgress = false;
            }
        }

        /// <summary>
        /// Resets every capability flag and device-derived text; stopping the debounce timer drops
        /// any pending air-config save meant for the previous connection.
        /// </summary>
        private void ClearConnectionDetails()
        {
            _firmwareInfoVerified = false;
            _firmwareUpdaterSupported = false;
            _rollbackAvailable = false;
            _directionControlsSupported = false;
            _airConfigSupported = false;
            _airConfigDebounce.Stop();
            AirConfigStatusText.Text = "Requires compatible experimental firmware.";
            FirmwareVersionText.Text = "";
            SerialNumberText.Text = "";
            DirectionStatusText.Text = "";
        }

        /// <summary>
        /// Sets _connectionInProgress before waiting for the lock. While holding the lock it closes
        /// any old stream, clears the details and tries a fresh open and verify.
        /// </summary>
        private async Task ConnectToController()
        {
            if (_closingApp || _connectionInProgress || _firmwareUpdateInProgress || _firmwareRecoveryInProgress)
                return;

            _connectionInProgress = true;
            await _ioLock.WaitAsync();
            try
            {
                StatusText.Text = "Searching for controller...";
                // The existing connection is always dropped first, so a manual refresh reconnects
                // even when the device is working.
                CloseCurrentStream();
                ClearConnectionDetails();
                UpdateControlStates();

                bool connected = await TryOpenAndVerifyController();
                if (!connected)
                    StatusText.Text = "Controller not found";
            }
            finally
            {
                _ioLock.Release();
                // The flag clears after the lock is released, and UpdateControlStates comes last
                // so the refresh button becomes enabled again.
                _connectionInProgress = false;
                UpdateControlStates();
            }
        }

        /// <summary>
        /// Opens the first matching interface that will open and treats a valid FWINFO reply as
        /// proof it is the right device; without that reply the stream is closed and false is
        /// returned.
        /// </summary>
        private async Task<bool> TryOpenAndVerifyController()
        {
            // Caller owns _ioLock and the HID transaction/read(s).
            if (!TryOpenController())
                return false;

            await ReadFirmwareInfo();

            if (!_firmwareInfoVerified)
            {
                CloseCurrentStream();
                ClearConnectionDetails();
                return false;
            }

            // Order matters: ReadFirmwareInfo sets _airConfigSupported and
            // _firmwareUpdaterSupported, which ReadAirConfig and ReadRollbackInfo check before
            // sending anything.
            await ReadFlipSides();
            await ReadAirConfig();
            await ReadSerialNumber();
            await ReadRollbackInfo();
            StatusText.Text = "AeroShift connected";
            UpdateControlStates();
            return true;
        }

        /// <summary>
        /// Takes the first matching interface that opens, in enumeration order. Exceptions from one
        /// candidate or from enumeration are swallowed and end as false with both fields null.
        /// </summary>
        private bool TryOpenController()
        {
            try
            {
                var devices = DeviceList.Local
                    .GetHidDevices(AeroShiftVid, AeroShiftPid)
                    .ToList();

                foreach (var candidate in devices)
                {
                    try
                    {
                        if (candidate.TryOpen(out HidStream stream))
                        {
                            // A read or write that gets no answer ends after 3 seconds with an
                            // exception instead of waiting indefinitely.
                            stream.ReadTimeout = 3000;
                            stream.WriteTimeout = 3000;
                            _device = candidate;
                            _stream = stream;
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            _device = null;
            _stream = null;
            return false;
        }
        /// <summary>
        /// Dispose errors are ignored because the device may already be gone, and both references
        /// are nulled regardless.
        /// </summary>
        private void CloseCurrentStream()
        {
            try { _stream?.Dispose(); } catch { }
            _stream = null;
            _device = null;
        }

        /// <summary>
        /// The caller holds the lock. Expects FWINFO:&lt;version&gt;:&lt;feature&gt;; for example,
        /// FWINFO:1.2.0:HIDOTA1 sets the verified, updater and air-config flags.
        /// </summary>
        private async Task ReadFirmwareInfo()
        {
            // Air-config support isn't reset here; every path that calls this runs
            // ClearConnectionDetails first.
            _firmwareInfoVerified = false;
            _firmwareUpdaterSupported = false;

            if (_stream == null)
                return;

            try
            {
                await SendCommand("FWINFO\n");
                string response = await ReadResponse();

                if (response.StartsWith("FWINFO:", StringComparison.OrdinalIgnoreCase))
                {
                    // Split on every colon, so only the second and third fields are used and any
                    // extra fields are ignored.
                    var parts = response.Split(':');
                    if (parts.Length >= 3)
                    {
                        string version = parts[1];
                        string feature = parts[2];

                        FirmwareVersionText.Text = "Firmware " + version;
                        _firmwareUpdaterSupported = feature.Equals("HIDOTA1", StringComparison.OrdinalIgnoreCase);
                        // Version.TryParse needs at least major.minor. 1.1.9 is too old and 1.2.0
                        // qualifies, but a two-part 1.2 counts as below 1.2.0 because its missing
                        // build component compares as -1.
                        _airConfigSupported = Version.TryParse(version, out var fw) && fw >= new Version(1, 2, 0);
                        _firmwareInfoVerified = true;
                        return;
                    }
                }

                FirmwareVersionText.Text = "Firmware updater not detected";
                _firmwareUpdaterSupported = false;
            }
            catch
            {
                FirmwareVersionText.Text = "Firmware updater not detected";
                _firmwareUpdaterSupported = false;
            }
        }

        /// <summary>
        /// Runs on every air-config control change, even while loading, so the slider's enabled
        /// state follows the checkbox; it starts the debounce only when a save could actually be
        /// sent.
        /// </summary>
        private void QueueAirConfigSave()
        {
            DiversionOffsetSlider.IsEnabled = _airConfigSupported && OffsetDiversionCheckBox.IsChecked == true &&
                !_firmwareUpdateInProgress && !_airflowTestInProgress;
            if (_loadingAirConfig || !_airConfigSupported || _stream == null ||
                _firmwareUpdateInProgress || _airflowTestInProgress)
                return;
            // Stop then Start restarts the 450 ms interval, so slider moves at 0, 200 and 400 ms
            // produce one tick at about 850 ms.
            _airConfigDebounce.Stop();
            _airConfigDebounce.Start();
        }

        /// <summary>
        /// The caller holds the lock. Accepts only
        /// AIRCFG:&lt;enabled&gt;:&lt;bias&gt;:&lt;cornering&gt; with an exact upper-case prefix,
        /// 0/1 flags and a bias from -80 to 80, such as AIRCFG:1:-25:0; anything else turns air
        /// config off for this connection.
        /// </summary>
        private async Task ReadAirConfig()
        {
            if (!_airConfigSupported || _stream == null)
            {
                AirConfigStatusText.Text = "Requires firmware 1.2.0 or newer.";
                return;
            }
            try
            {
                await SendCommand("AIRCFG?\n");
                var parts = (await ReadResponse()).Split(':');
                if (parts.Length != 4 || parts[0] != "AIRCFG" ||
                    !int.TryParse(parts[1], out int enabled) || !int.TryParse(parts[2], out int bias) ||
                    !int.TryParse(parts[3], out int cornering) ||
                    (enabled is not 0 and not 1) || (cornering is not 0 and not 1) || bias < -80 || bias > 80)
                {
                    _airConfigSupported = false;
                    AirConfigStatusText.Text = "Airflow config response not recognized.";
                    return;
                }
                // Keeps the checkbox and slider events from queuing a save of the values being
                // loaded.
                _loadingAirConfig = true;
                try
                {
                    OffsetDiversionCheckBox.IsChecked = enabled == 1;
                    DiversionOffsetSlider.Value = bias;
                    DisableCorneringCheckBox.IsChecked = cornering == 1;
                    AirConfigStatusText.Text = "Settings loaded from AeroShift.";
                }
                finally { _loadingAirConfig = false; }
            }
            catch
            {
                _airConfigSupported = false;
                AirConfigStatusText.Text = "Unable to read airflow config.";
            }
        }

        /// <summary>
        /// Called from the debounce tick. Reads the controls, sends
        /// AIRCFG=&lt;enabled&gt;:&lt;bias&gt;:&lt;cornering&gt; under the lock and expects the
        /// exact reply AIRCFGOK.
        /// </summary>
        private async Task SaveAirConfig()
        {
            if (!_airConfigSupported || _stream == null || _loadingAirConfig ||
                _firmwareUpdateInProgress || _airflowTestInProgress)
                return;
            int enabled = OffsetDiversionCheckBox.IsChecked == true ? 1 : 0;
            // Clamped to the range ReadAirConfig accepts, so a slider at 80.4 sends 80 and one at
            // -95 sends -80.
            int bias = Math.Clamp((int)Math.Round(DiversionOffsetSlider.Value), -80, 80);
            int cornering = DisableCorneringCheckBox.IsChecked == true ? 1 : 0;
            await _ioLock.WaitAsync();
            try
            {
                // Checked again after the wait, because a disconnect may have cleared the stream
                // while this call was queued on the lock.
                if (_stream == null)
                    return;
                await SendCommand($"AIRCFG={enabled}:{bias}:{cornering}\n");
                string response = await ReadResponse();
                AirConfigStatusText.Text = response == "AIRCFGOK" ? "Saved to AeroShift." : "Settings not confirmed by controller.";
            }
            catch { AirConfigStatusText.Text = "Failed to save settings; check connection."; }
            finally { _ioLock.Release(); }
        }

        /// <summary>
        /// Reads the controller serial number. Runs inside the caller's
        /// _ioLock (do not re-acquire).
        /// </summary>
        private async Task ReadSerialNumber()
        {
            SerialNumberText.Text = "";

            if (_stream == null)
                return;

            try
            {
                await SendCommand("GETSN\n");
                string response = await ReadResponse();

                if (response.StartsWith("SN:", StringComparison.OrdinalIgnoreCase))
                {
                    // The text after SN: is trimmed; a blank serial is reported as unavailable,
                    // the same as a wrong reply.
                    string serial = response.Substring(3).Trim();
                    if (!string.IsNullOrWhiteSpace(serial))
                    {
                        SerialNumberText.Text = "Serial Number: " + serial;
                        return;
                    }
                }

                SerialNumberText.Text = "Serial Number unavailable";
            }
            catch
            {
                SerialNumberText.Text = "Serial Number unavailable";
            }
        }

        /// <summary>
        /// Asks only when FWINFO advertised the updater, so ReadFirmwareInfo must run first; only
        /// the exact reply FWROLLBACK:AVAILABLE enables rollback.
        /// </summary>
        private async Task ReadRollbackInfo()
        {
            _rollbackAvailable = false;

            if (_stream == null)
                return;

            if (!_firmwareUpdaterSupported)
                return;

            try
            {
                await SendCommand("FWROLLBACKINFO\n");
                string response = await ReadResponse();

                if (response.Equals("FWROLLBACK:AVAILABLE", StringComparison.OrdinalIgnoreCase))
                    _rollbackAvailable = true;
            }
            catch
            {
                _rollbackAvailable = false;
            }
        }
        /// <summary>
        /// Checks the size and first byte before remembering the path. UpdateFirmware reads the
        /// whole file again and repeats the checks, since the file can change after selection.
        /// </summary>
        private void SelectFirmwareFile()
        {
            if (_firmwareUpdateInProgress || _airflowTestInProgress)
                return;

            var dialog = new OpenFileDialog
            {
                Title = "Select AeroShift Firmware",
                Filter = "AeroShift Firmware (*.bin)|*.bin",
                CheckFileExists = true,
                Multiselect = false
            };

            if (dialog.ShowDialog() != true)
                return;

            try
            {
                var info = new FileInfo(dialog.FileName);

                // Zero-length files are rejected here, and the check below rejects anything over
                // the limit; a 3,145,729-byte file fails by one byte.
                if (info.Length <= 0)
                {
                    UpdateStatusText.Text = "The selected firmware file is empty.";
                    return;
                }

                if (info.Length > MaximumFirmwareSize)
                {
                    UpdateStatusText.Text = "The firmware file is too large.";
                    return;
                }

                using (var fs = File.OpenRead(dialog.FileName))
                {
                    int first = fs.ReadByte();
                    if (first != 0xE9)
                    {
                        UpdateStatusText.Text = "This does not appear to be a valid ESP32 firmware file.";
                        return;
                    }
                }

                // Stored only after every check passes, so an invalid choice leaves any earlier
                // valid selection in place.
                _selectedFirmwarePath = dialog.FileName;
                FirmwareFileText.Text = Path.GetFileName(dialog.FileName);
                FirmwareProgressBar.Value = 0;
                UpdateStatusText.Text = $"{info.Length:N0} byte firmware file selected.";

                // Refreshes the update button, which needs a selected path.
                UpdateControlStates();
            }
            catch (Exception ex)
            {
                UpdateStatusText.Text = "Could not open firmware file: " + ex.Message;
            }
        }

        /// <summary>
        /// Transfer order: local file checks, a fresh FWINFO check, FWBEGIN with length and MD5,
        /// one acknowledged packet per chunk, a final FWDONE reply, and then a reconnect outside
        /// the lock.
        /// </summary>
        private async Task UpdateFirmware()
        {
            if (_firmwareUpdateInProgress || _airflowTestInProgress)
                return;

            if (_stream == null)
            {
                UpdateStatusText.Text = "Controller not connected.";
                return;
            }

            if (!_firmwareUpdaterSupported)
            {
                UpdateStatusText.Text = "This controller does not support firmware updating.";
                return;
            }

            if (string.IsNullOrWhiteSpace(_selectedFirmwarePath))
            {
                UpdateStatusText.Text = "Select a firmware file first.";
                return;
            }

            if (!File.Exists(_selectedFirmwarePath))
            {
                UpdateStatusText.Text = "The selected firmware file no longer exists.";
                return;
            }

            var confirm = MessageBox.Show(
                "Keep AeroShift connected to USB until the update is complete.\n\nContinue with the firmware update?",
                "AeroShift Firmware Update",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes)
                return;

            // Set before the lock wait so presence checks, tests and other commands stay away from
            // the device for the whole transfer.
            _firmwareUpdateInProgress = true;
            UpdateControlStates();

            await _ioLock.WaitAsync();
            bool updateCompleted = false;

            try
            {
                // The file is checked again here because it may have been replaced since it was
                // selected.
                byte[] firmware = await File.ReadAllBytesAsync(_selectedFirmwarePath);

                if (firmware.Length == 0)
                    throw new InvalidOperationException("Firmware file is empty.");

                if (firmware.Length > MaximumFirmwareSize)
                    throw new InvalidOperationException("Firmware file exceeds the 3 MB firmware partition.");

                if (firmware[0] != 0xE9)
                    throw new InvalidOperationException("Firmware file does not contain a valid ESP32 image header.");

                UpdateStatusText.Text = "Checking controller...";

                await SendCommand("FWINFO\n");
                string info = await ReadResponse();

                // Checks the live device's reply rather than the flag cached at connect time.
                if (!info.StartsWith("FWINFO:", StringComparison.OrdinalIgnoreCase) ||
                    !info.Contains(":HIDOTA1", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Controller firmware updater is not available.");
                }

                UpdateStatusText.Text = "Preparing firmware...";

                // Lowercase hex MD5 of the whole image, sent with the byte length, for example
                // FWBEGIN:100000:<32 hex digits>.
                string md5 = await CalculateMd5(firmware);

                await SendCommand($"FWBEGIN:{firmware.Length}:{md5}\n");
                string ready = await ReadResponse();

                if (!ready.StartsWith("FWREADY:", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Controller refused the firmware update: " + ready);

                int negotiatedPayload = FirmwarePayloadSize;
                // The number after FWREADY: sets the chunk size, clamped to 1..57: FWREADY:32
                // gives 32, FWREADY:200 gives 57, FWREADY:0 gives 1, and a missing or non-numeric
                // value keeps 57.
                if (int.TryParse(ready.Substring("FWREADY:".Length).Trim(), out int negotiated))
                    negotiatedPayload = Math.Clamp(negotiated, 1, FirmwarePayloadSize);

                int offset = 0;
                ushort sequence = 0;
                int lastDisplayedPercent = -1;

                while (offset < firmware.Length)
                {
                    // The last chunk is the remainder: 100,000 bytes at 57 per packet is 1,754
                    // full packets plus one of 22 bytes, 1,755 in all.
                    int count = Math.Min(negotiatedPayload, firmware.Length - offset);
                    byte[] report = BuildFirmwareReport(firmware, offset, count, sequence);
                    // The device acknowledges a running byte total, so each packet expects the
                    // bytes sent through its end, such as 114 after the second 57-byte packet.
                    int expectedBytesReceived = offset + count;

                    await SendFirmwarePacketWithRetry(report, sequence, expectedBytesReceived);

                    offset += count;
                    sequence++;

                    // Progress is redrawn only when the rounded percent changes, so about 100
                    // updates rather than one per packet.
                    int percent = (int)Math.Round((double)offset / firmware.Length * 100.0);

                    if (percent != lastDisplayedPercent)
                    {
                        lastDisplayedPercent = percent;
                        FirmwareProgressBar.Value = percent;
                        UpdateStatusText.Text = $"Updating firmware... {percent}%";
                    }
                }

                UpdateStatusText.Text = "Verifying firmware...";

                // One more reply is read after the last acknowledgement, and it must start with
                // FWDONE:.
                string done = await ReadResponse();

                if (!done.StartsWith("FWDONE:", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Controller did not confirm the completed firmware: " + done);

                FirmwareProgressBar.Value = 100;
                UpdateStatusText.Text = "Firmware updated successfully. AeroShift is restarting...";
                updateCompleted = true;
            }
            catch (Exception ex)
            {
                UpdateStatusText.Text = "Firmware update failed: " + ex.Message;
            }
            finally
            {
                // The lock is released before reconnecting, because
                // ReconnectAfterFirmwareOperation acquires it itself.
                _ioLock.Release();
                _firmwareUpdateInProgress = false;
                UpdateControlStates();
            }

            // Runs only on success, after the flag is cleared and the lock is free; a failed
            // transfer leaves the current stream open.
            if (updateCompleted)
                await ReconnectAfterFirmwareUpdate();
        }

        /// <summary>
        /// Sends FWROLLBACK and maps its four reply cases; only FWROLLBACK:OK leads to the
        /// reconnect loop. The button state set in UpdateControlStates decides whether rollback is
        /// offered at all.
        /// </summary>
        private async Task RollbackFirmware()
        {
            if (_firmwareUpdateInProgress || _airflowTestInProgress)
                return;

            if (_stream == null)
            {
                UpdateStatusText.Text = "Controller not connected.";
                return;
            }

            var confirm = MessageBox.Show(
                "AeroShift will restart using the previous firmware version.\n\nContinue with firmware rollback?",
                "AeroShift Firmware Rollback",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes)
                return;

            // Reuses the update flag, so the same guards block other device work during a
            // rollback.
            _firmwareUpdateInProgress = true;
            UpdateControlStates();

            await _ioLock.WaitAsync();
            bool rollbackStarted = false;

            try
            {
                UpdateStatusText.Text = "Rolling back firmware...";

                await SendCommand("FWROLLBACK\n");
                string response = await ReadResponse();

                if (response.Equals("FWROLLBACK:OK", StringComparison.OrdinalIgnoreCase))
                {
                    UpdateStatusText.Text = "Rollback accepted. AeroShift is restarting...";
                    rollbackStarted = true;
                }
                else if (response.Equals("FWROLLBACK:NONE", StringComparison.OrdinalIgnoreCase))
                {
                    UpdateStatusText.Text = "No previous firmware is available.";
                }
                else if (response.Equals("FWROLLBACK:BUSY", StringComparison.OrdinalIgnoreCase))
                {
                    UpdateStatusText.Text = "A firmware update is already in progress.";
                }
                else
                {
                    UpdateStatusText.Text = "Rollback failed: " + response;
                }
            }
            catch (Exception ex)
            {
                UpdateStatusText.Text = "Rollback failed: " + ex.Message;
            }
            finally
            {
                _ioLock.Release();
                _firmwareUpdateInProgress = false;
                UpdateControlStates();
            }

            if (rollbackStarted)
                await ReconnectAfterFirmwareRollback();
        }

        /// <summary>
        /// Layout: byte 0 report ID, 1 magic, 2-3 sequence (low byte first), 4 payload length, 5
        /// onward payload, zero padding, then a CRC-16 in bytes 62-63, low byte first. Reports
        /// longer than 64 bytes keep this layout and leave the tail zero.
        /// </summary>
        private byte[] BuildFirmwareReport(byte[] firmware, int offset, int count, ushort sequence)
        {
            if (_device == null)
                throw new InvalidOperationException("Controller is not connected.");

            // The size must be at least 64 because the CRC goes in the fixed bytes 62 and 63.
            int reportLength = _device.GetMaxOutputReportLength();

            if (reportLength < 64)
                throw new InvalidOperationException($"Unexpected HID output report size: {reportLength}.");

            byte[] report = new byte[reportLength];

            report[0] = HidReportId;
            report[1] = FirmwarePacketMagic;

            // Sequence number, little-endian without using BitConverter.
            report[2] = (byte)(sequence & 0xFF);
            // Sequence 300 (0x012C), for example, gives byte 2 = 0x2C and byte 3 = 0x01.
            report[3] = (byte)((sequence >> 8) & 0xFF);

            report[4] = (byte)count;

            // A payload of at most 57 bytes ends no later than byte 61, which leaves the CRC bytes
            // clear.
            Array.Copy(firmware, offset, report, 5, count);

            // Magic, sequence, count and payload (bytes 1 to 61, zero padding included). CRC
            // itself is excluded.
            ushort crc = CalculateCrc16(report, 1, 61);

            report[62] = (byte)(crc & 0xFF);
            report[63] = (byte)((crc >> 8) & 0xFF);

            return report;
        }

        /// <summary>
        /// Writes the report and waits for FWACK:&lt;sequence&gt;:&lt;total bytes&gt; matching this
        /// packet. The identical report is sent up to three times in all, with 75 ms pauses between
        /// attempts.
        /// </summary>
        private async Task SendFirmwarePacketWithRetry(byte[] report, ushort sequence, int expectedBytesReceived)
        {
            if (_stream == null)
                throw new InvalidOperationException("Controller is not connected.");

            string lastResponse = "";
            Exception? lastException = null;

            for (int attempt = 1; attempt <= MaximumPacketRetries; attempt++)
            {
                try
                {
                    await _stream.WriteAsync(report, 0, report.Length);

                    string response = await ReadResponse();
                    lastResponse = response;

                    // A wrong or stale ack, such as FWACK:4:285 while waiting for sequence 5 and
                    // 342 bytes, doesn't fail at once; it falls through to another attempt.
                    if (response.StartsWith("FWACK:", StringComparison.OrdinalIgnoreCase))
                    {
                        string[] parts = response.Split(':');

                        if (parts.Length >= 3 &&
                            ushort.TryParse(parts[1], out ushort acknowledgedSequence) &&
                            int.TryParse(parts[2], out int acknowledgedBytes) &&
                            acknowledgedSequence == sequence &&
                            acknowledgedBytes == expectedBytesReceived)
                        {
                            return;
                        }
                    }

                    // The timeout and I/O handlers below don't catch this exception, so FWERROR
                    // aborts the whole transfer without retrying.
                    if (response.StartsWith("FWERROR:", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException(response);
                    }
                }
                catch (TimeoutException ex)
                {
                    lastException = ex;
                }
                catch (IOException ex)
                {
                    lastException = ex;
                }

                if (attempt < MaximumPacketRetries)
                    await Task.Delay(75);
            }

            // Throws IOException only when every attempt failed and no non-empty reply was read;
            // if any reply came back, the last one is reported instead.
            if (lastException != null && string.IsNullOrEmpty(lastResponse))
            {
                throw new IOException(
                    $"No acknowledgement received for firmware packet {sequence}.",
                    lastException);
            }

            throw new InvalidOperationException(
                $"Firmware packet {sequence} was not accepted. " +
                $"Last response: {lastResponse}");
        }

        /// <summary>
        /// Bitwise MSB-first CRC-16 over length bytes starting at offset, with polynomial 0x1021,
        /// start value 0xFFFF, no reflection and no final XOR.
        /// </summary>
        private static ushort CalculateCrc16(byte[] data, int offset, int length)
        {
            ushort crc = 0xFFFF;

            for (int i = 0; i < length; i++)
            {
                // Each byte enters the high half, then eight shifts fold in the polynomial
                // whenever the top bit falls out.
                crc ^= (ushort)(data[offset + i] << 8);

                for (int bit = 0; bit < 8; bit++)
                {
                    if ((crc & 0x8000) != 0)
                        crc = (ushort)((crc << 1) ^ 0x1021);
                    else
                        crc <<= 1;
                }
            }

            return crc;
        }

        /// <summary>
        /// The hash runs on the thread pool so a large image doesn't block the UI thread; the
        /// result is lowercase hex, 32 characters for the 16-byte digest.
        /// </summary>
        private static Task<string> CalculateMd5(byte[] firmware)
        {
            return Task.Run(() =>
            {
                using var md5 = MD5.Create();

                byte[] hash = md5.ComputeHash(firmware);
                var builder = new StringBuilder(32);

                foreach (byte b in hash)
                    builder.Append(b.ToString("x2"));

                return builder.ToString();
            });
        }

        /// <summary>
        /// Only the messages differ between update and rollback; the reconnect procedure is shared.
        /// </summary>
        private async Task ReconnectAfterFirmwareUpdate()
        {
            await ReconnectAfterFirmwareOperation(
                "Firmware update complete.",
                "Firmware was transferred, but AeroShift did not reconnect.");
        }

        private async Task ReconnectAfterFirmwareRollback()
        {
            await ReconnectAfterFirmwareOperation(
                "Firmware rollback complete.",
                "Firmware rollback started, but AeroShift did not reconnect.");
        }

        /// <summary>
        /// Drops the old stream, waits 2 s for the restart, then tries open-and-verify up to 20
        /// times 500 ms apart, taking the lock only for each attempt. A device that opens but stays
        /// silent can make an attempt take the 3 s read timeout, so the loop can run longer than
        /// its 12 s of delays.
        /// </summary>
        private async Task ReconnectAfterFirmwareOperation(string successMessage, string failureMessage)
        {
            // Set before the first await so presence checks and manual connects stay out until the
            // loop finishes.
            _firmwareRecoveryInProgress = true;

            try
            {
                await _ioLock.WaitAsync();
                try
                {
                    CloseCurrentStream();
                    ClearConnectionDetails();
                    StatusText.Text = "AeroShift restarting...";
                    UpdateControlStates();
                }
                finally
                {
                    _ioLock.Release();
                }

                await Task.Delay(2000);

                // Stops early if the window is closing.
                for (int attempt = 0; attempt < 20 && !_closingApp; attempt++)
                {
                    await _ioLock.WaitAsync();
                    try
                    {
                        if (await TryOpenAndVerifyController())
                        {
                            UpdateStatusText.Text = successMessage;
                            return;
                        }

                        // A failed attempt may leave a stream or partial capability flags behind,
                        // so both are cleared before the next try.
                        CloseCurrentStream();
                        ClearConnectionDetails();
                    }
                    finally
                    {
                        _ioLock.Release();
                    }

                    await Task.Delay(500);
                }

                // Once finally clears _firmwareRecoveryInProgress, the regular two-second presence
                // check takes over reconnecting.
                StatusText.Text = "Controller not found";
                UpdateStatusText.Text = failureMessage + " Reconnection will continue automatically.";
            }
            finally
            {
                _firmwareRecoveryInProgress = false;
                UpdateControlStates();
            }
        }
        /// <summary>
        /// Puts an ASCII command after the report ID in a zero-filled report of the device's output
        /// length, or 64 if it is unknown; a 64-byte report holds at most 63 command characters,
        /// newline included.
        /// </summary>
        private async Task SendCommand(string command)
        {
            if (_stream == null)
                throw new InvalidOperationException("Controller is not connected.");

            // Encoding.ASCII replaces non-ASCII characters with '?', so commands must be plain
            // ASCII.
            byte[] ascii = Encoding.ASCII.GetBytes(command);

            // HidSharp requires an output report with the supplied report ID in position 0.
            int reportLength = _device?.GetMaxOutputReportLength() ?? 64;
            byte[] report = new byte[reportLength];
            report[0] = HidReportId;

            if (ascii.Length > report.Length - 1)
                throw new InvalidOperationException("HID command is too long.");

            Array.Copy(ascii, 0, report, 1, ascii.Length);
            await _stream.WriteAsync(report, 0, report.Length);
        }

        /// <summary>
        /// Reads one input report, drops the report-ID byte and trims NULs, CR, LF and spaces from
        /// both ends, so a report holding FAN:40, a newline and zeros yields FAN:40. A read of one
        /// byte or less returns an empty string instead of throwing.
        /// </summary>
        private async Task<string> ReadResponse()
        {
            if (_stream == null)
                throw new InvalidOperationException("Controller is not connected.");

            int capacity = _device?.GetMaxInputReportLength() ?? 64;
            byte[] report = new byte[capacity];

            int bytesRead = await _stream.ReadAsync(report, 0, report.Length);

            if (bytesRead <= 1)
                return "";

            return Encoding.ASCII.GetString(report, 1, bytesRead - 1)
                .Trim('\0', '\r', '\n', ' ');
        }

        /// <summary>
        /// Recomputes every control's enabled state from the flags and is called after each
        /// operation changes them, so a new flag affects the UI only once it is used here.
        /// </summary>
        private void UpdateControlStates()
        {
            bool connected = _stream != null;
            // idle needs an open stream and no firmware work or direction test running.
            bool idle = connected && !_firmwareUpdateInProgress && !_airflowTestInProgress;
            bool directionControlsAvailable = idle && _directionControlsSupported;

            // Direction controls are disabled until the firmware has explicitly advertised
            // support. We never send SETFLIP blindly to discover compatibility.
            TestLeftButton.IsEnabled = directionControlsAvailable && ConstantBlowerCheckBox.IsChecked != true;
            TestRightButton.IsEnabled = directionControlsAvailable && ConstantBlowerCheckBox.IsChecked != true;
            FlipSidesCheckBox.IsEnabled = directionControlsAvailable;

            ConstantBlowerCheckBox.IsEnabled = idle;
            StartBlowerButton.IsEnabled = idle && ConstantBlowerCheckBox.IsChecked != true;
            StopBlowerButton.IsEnabled = idle && ConstantBlowerCheckBox.IsChecked == true;
            // The badge needs a verified FWINFO reply, not just an open stream.
            ConnectedBadge.Visibility = connected && _firmwareInfoVerified ? Visibility.Visible : Visibility.Collapsed;
            ConstantBlowerSlider.IsEnabled = idle && ConstantBlowerCheckBox.IsChecked == true;
            OffsetDiversionCheckBox.IsEnabled = idle && _airConfigSupported;
            DisableCorneringCheckBox.IsEnabled = idle && _airConfigSupported;
            CenterOffsetButton.IsEnabled = idle && _airConfigSupported && OffsetDiversionCheckBox.IsChecked == true;
            // Refresh stays available while disconnected, so a user can retry without waiting for
            // the timer.
            RefreshConnectionButton.IsEnabled = !_firmwareUpdateInProgress && !_firmwareRecoveryInProgress &&
                !_airflowTestInProgress && !_connectionInProgress;
            DiversionOffsetSlider.IsEnabled = idle && _airConfigSupported && OffsetDiversionCheckBox.IsChecked == true;

            SelectFirmwareButton.IsEnabled = !_firmwareUpdateInProgress && !_airflowTestInProgress;
            // Update needs a stream, updater support from FWINFO and a chosen file; the file's
            // contents are checked again when the update runs.
            UpdateFirmwareButton.IsEnabled = connected && _firmwareUpdaterSupported &&
                !_firmwareUpdateInProgress && !_airflowTestInProgress &&
                !string.IsNullOrWhiteSpace(_selectedFirmwarePath);
            RollbackFirmwareButton.IsEnabled = connected && _firmwareUpdaterSupported && _rollbackAvailable &&
                !_firmwareUpdateInProgress && !_airflowTestInProgress;
        }
    }
}
