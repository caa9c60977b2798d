/*
 * Drives a firmware update of an instrument on a background thread, using a table-driven state
 * machine. Start stores a VISA path and an image and signals the worker. The idle state then opens
 * the instrument, clears its error status, asks it for the USB IDs of its update device and sends
 * it into update mode. The worker next polls for a USB device matching those IDs and the
 * instrument's serial, and flushes it. It then sends each image file in 1024-byte blocks,
 * verifying and confirming each file, and every path ends back in idle. All handlers share one
 * IoContext, and progress and errors are raised as events posted to the window's dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Threading;
using System.IO;

using Fenlerio.Firmware.IO;

namespace Fenlerio.Firmware {
    /// <summary>
    /// Each instance starts its own worker thread in the constructor, and that thread keeps running
    /// the machine until Dispose aborts it.
    /// </summary>
    public class ImageWriter : IDisposable {
        #region supporting data
        // state machine states and machine instantiation
		private enum WorkStates {
            WORK_STATE_NONE = 0,
            WORK_CLEAR_ERRORS,
			WORK_STATE_GET_DATA,
            WORK_STATE_BOUNCE,
            /// <summary>
            /// Three states share the _WorkStateFlush handler. FLUSH_INITIAL runs before the first
            /// file, FLUSH_RETRY runs before a failed file is resent, and FLUSH_TERM runs after an
            /// error; only their vectors differ.
            /// </summary>
            WORK_STATE_FLUSH_INITIAL,
            WORK_STATE_FILE_START,
            WORK_STATE_FILE_SEND,
            WORK_STATE_FILE_VERIFY,
            WORK_STATE_COMPLETE,
            WORK_STATE_FLUSH_RETRY,
			/// <summary>
			/// ERROR is used once the update device may be open and is followed by a flush.
			/// ERROR_NOFLUSH is used for failures before the device is opened, including an abort
			/// during the bounce.
			/// </summary>
			WORK_STATE_ERROR,
            WORK_STATE_ERROR_NOFLUSH,
            WORK_STATE_FLUSH_TERM
        };		
        /// <summary>
        /// The machine begins in WORK_STATE_NONE, the idle state, with Pending as its starting
        /// result.
        /// </summary>
        private class IoStateMachine : StateMachine<WorkResults, WorkStates> {
            public IoStateMachine()
                : base(WorkStates.WORK_STATE_NONE, WorkResults.Pending) {
                // does nothing by design
            }
        }
        /// <summary>
        /// No state sets a vector for Pending, and handlers return it while they still have work to
        /// do or are waiting. Next is mapped only by WORK_STATE_COMPLETE, and Retry only by
        /// WORK_STATE_FILE_VERIFY.
        /// </summary>
        private enum WorkResults {
            Pending = 0,
            Complete,
            Next,
            Retry,
            Error
        }
        /// <summary>
        /// The single context handed to every handler, so devices, the image and the transfer
        /// counters carry over from one state to the next.
        /// </summary>
        private class IoContext : StateMachine<WorkResults, WorkStates>.IContext {
            public WinUsb Usb;
            public Instrument Visa;
            public FirmwareImage Img;
            /// <summary>
            /// Set by InitializeState and EnterState. Each handler treats true as its first pass:
            /// it sends its one-time request, clears the flag, and then polls on later passes.
            /// FILE_START sets it true again to resend a file request.
            /// </summary>
            public bool IsTransitioning;
            /// <summary>
            /// Time at which a state sent its request; the polling passes measure their delays and
            /// timeouts from here.
            /// </summary>
            public DateTime TimeRef;
            public string Serial;
            public string VisaPath;
            /// <summary>
            /// Filled by GetUpdateUid; the bounce state matches attached USB devices against these
            /// two IDs and against Serial.
            /// </summary>
            public ushort VendorID;
            public ushort ProductID;
            /// <summary>
            /// Taken from Img.FileBytes; used as the denominator of the progress percentage for the
            /// whole run.
            /// </summary>
            public uint BytesToSend;
            public uint BytesSent;
            /// <summary>
            /// Value of BytesSent when the current file began. A retry rewinds BytesSent to it, so
            /// the bytes of a failed attempt are not counted twice in progress.
            /// </summary>
            public uint BytesSentMilestone;
            public uint ActiveFileSize;
            /// <summary>
            /// Bytes of the current file written so far; FILE_SEND resets it to zero when it
            /// reopens the file.
            /// </summary>
            public uint ActiveFileSent;
            public uint FileIndex;
            public string[] FileNames;
            /// <summary>
            /// Set to FILE_TRY_LIMIT only once per run, in the bounce state, and decremented on
            /// each failed verify; it is not reset between files.
            /// </summary>
            public int TriesRemaining;
            /// <summary>
            /// Open only while FILE_START calls StartNewFile and while FILE_SEND streams blocks;
            /// each of these paths disposes it and sets it to null.
            /// </summary>
            public Stream Stream;
            public IoContext() {
                Usb = null;
                Visa = null;
                InitializeState();
            }
            #region implementation of StateMachine<WorkResults, WorkStates>.IContext
            public void InitializeState() {
                IsTransitioning = true;
            }
            public void EnterState() {
                IsTransitioning = true;
            }
            public void ExitState() {
                // does nothing by design
            }
            #endregion
        }
        #endregion	// supporting data


        #region member state and methods
        #region constants
        /// <summary>
        /// Passed to EnterUpdateMode when the instrument is asked to switch to update mode.
        /// </summary>
        private const string STR_CALMODE_PASSWD = "<CALMODE_PASSWORD>";
        /// <summary>
        /// Compared against TotalSeconds, so the instrument has 1800 s, or 30 minutes, to reattach
        /// as the update device.
        /// </summary>
        private const double TMO_BOUNCE = 1800.0;
        /// <summary>
        /// With a limit of 3, the third failed verify ends the run, so at most two resends happen
        /// per run.
        /// </summary>
        private const int FILE_TRY_LIMIT = 3;
        #endregion  // constants

        #region properties
        private Dispatcher m_Parent;
        private Thread m_Thread;
        /// <summary>
        /// Wakes the idle state's 500 ms wait. Being auto-reset, one Set starts exactly one run.
        /// </summary>
        private AutoResetEvent m_Start;
        /// <summary>
        /// Only the bounce state waits on this, so Abort has an effect only while the worker is
        /// waiting for the update device to appear.
        /// </summary>
        private AutoResetEvent m_Abort;
        private IoStateMachine m_Machine;
        private IoContext m_Data;
        /// <summary>
        /// Handoff slots written on the caller's thread by Start and read by the worker only when
        /// the idle state accepts a request.
        /// </summary>
        private string m_StartPath;
        private FirmwareImage m_StartImg;
        private bool m_IsDisposed;
        public bool IsDisposed {
            get { return m_IsDisposed; }
            private set { m_IsDisposed = value; }
        }
        #endregion


        #region event handling path
        // update event path
        public event EventHandler<DataEventArgs> Update;
        /// <summary>
        /// With a dispatcher, the event is posted with BeginInvoke so handlers run on the window's
        /// thread and the worker does not wait for them. Without one, handlers run directly on the
        /// worker thread.
        /// </summary>
        private void _OnUpdate(DataEventArgs.UpdateStates state) {
            DataEventArgs args;
            if (null == Update) return;
            args = new DataEventArgs(state, 0);
            if (null == m_Parent) Update(this, args);
            else m_Parent.BeginInvoke(Update, this, args);
        }
        /// <summary>
        /// Progress reports always carry the Send state, with the percentage as their value.
        /// </summary>
        private void _OnUpdate(int progress) {
            DataEventArgs args;
            if (null == Update) return;
            args = new DataEventArgs(DataEventArgs.UpdateStates.Send, progress);
            if (null == m_Parent) Update(this, args);
            else m_Parent.BeginInvoke(Update, this, args);
        }
        // error event path
        public event EventHandler<ErrorEventArgs> Error;
        /// <summary>
        /// Always returns Error, whether or not anyone is subscribed, so a handler can raise the
        /// event and set its result in one assignment.
        /// </summary>
        private WorkResults _OnError(Exception x, string msg) {
            ErrorEventArgs args;
            if (null != Error) {
                args = new ErrorEventArgs(x, msg);
                if (null == m_Parent) Error(this, args);
                else m_Parent.BeginInvoke(Error, this, args);
            }
            return WorkResults.Error;
        }
        private WorkResults _OnError(Exception x) { return _OnError(x, null); }
        private WorkResults _OnError(string msg) { return _OnError(null, msg); }
        #endregion  // event handling path

        #region constructors/destructor
        /// <summary>
        /// The wnd argument must be non-null, because its Dispatcher is read to marshal events back
        /// to the window.
        /// </summary>
        public ImageWriter(Window wnd) {
            IsDisposed = false;
            // thread state
            m_Parent = wnd.Dispatcher;
            m_Thread = new Thread(new ThreadStart(_ThreadProc));
            m_Start = new AutoResetEvent(false);
            m_Abort = new AutoResetEvent(false);
            
            // state machine state
            m_Data = new IoContext();
            m_Machine = new IoStateMachine();
			StateMachine<WorkResults, WorkStates>.StateItem pstate;
			// AddHandler binds a handler and the shared context to a state, and each SetVector
			// then maps one result of that handler to the next state.
			pstate = m_Machine.AddHandler(WorkStates.WORK_STATE_NONE, _WorkStateIdle, m_Data);
			pstate.SetVector(WorkResults.Complete, WorkStates.WORK_CLEAR_ERRORS);
			pstate.SetVector(WorkResults.Error, WorkStates.WORK_STATE_NONE);
			pstate = m_Machine.AddHandler(WorkStates.WORK_CLEAR_ERRORS, _WorkStateClearErrors, m_Data);
			pstate.SetVector(WorkResults.Complete, WorkStates.WORK_STATE_GET_DATA);
			// Failures before the update device is opened go to ERROR_NOFLUSH, because there is
			// nothing on the USB side to flush yet.
			pstate.SetVector(WorkResults.Error, WorkStates.WORK_STATE_ERROR_NOFLUSH);
			pstate = m_Machine.AddHandler(WorkStates.WORK_STATE_GET_DATA, _WorkStateGetData, m_Data);
            pstate.SetVector(WorkResults.Complete, WorkStates.WORK_STATE_BOUNCE);
			pstate.SetVector(WorkResults.Error, WorkStates.WORK_STATE_ERROR_NOFLUSH);
            pstate = m_Machine.AddHandler(WorkStates.WORK_STATE_BOUNCE, _WorkStateBounce, m_Data);
			pstate.SetVector(WorkResults.Complete, WorkStates.WORK_STATE_FLUSH_INITIAL);
			pstate.SetVector(WorkResults.Error, WorkStates.WORK_STATE_ERROR_NOFLUSH);
            pstate = m_Machine.AddHandler(WorkStates.WORK_STATE_ERROR_NOFLUSH, _WorkStateErrorNoFlush, m_Data);
            pstate.SetVector(WorkResults.Complete, WorkStates.WORK_STATE_NONE);
            pstate = m_Machine.AddHandler(WorkStates.WORK_STATE_FLUSH_INITIAL, _WorkStateFlush, m_Data);
            pstate.SetVector(WorkResults.Complete, WorkStates.WORK_STATE_FILE_START);
			// From this state on the update device is open, so failures go to ERROR, which
			// continues to FLUSH_TERM.
			pstate.SetVector(WorkResults.Error, WorkStates.WORK_STATE_ERROR);
            pstate = m_Machine.AddHandler(WorkStates.WORK_STATE_FILE_START, _WorkStateFileStart, m_Data);
            pstate.SetVector(WorkResults.Complete, WorkStates.WORK_STATE_FILE_SEND);
			pstate.SetVector(WorkResults.Error, WorkStates.WORK_STATE_ERROR);
            pstate = m_Machine.AddHandler(WorkStates.WORK_STATE_FILE_SEND, _WorkStateFileSend, m_Data);
            pstate.SetVector(WorkResults.Complete, WorkStates.WORK_STATE_FILE_VERIFY);
			pstate.SetVector(WorkResults.Error, WorkStates.WORK_STATE_ERROR);
            pstate = m_Machine.AddHandler(WorkStates.WORK_STATE_FILE_VERIFY, _WorkStateFileVerify, m_Data);
            pstate.SetVector(WorkResults.Complete, WorkStates.WORK_STATE_COMPLETE);
            // A failed verify with tries left goes through FLUSH_RETRY and back to FILE_START.
            // FileIndex is unchanged, so the same file is resent.
            pstate.SetVector(WorkResults.Retry, WorkStates.WORK_STATE_FLUSH_RETRY);
            pstate.SetVector(WorkResults.Error, WorkStates.WORK_STATE_ERROR);
            pstate = m_Machine.AddHandler(WorkStates.WORK_STATE_FLUSH_RETRY, _WorkStateFlush, m_Data);
            pstate.SetVector(WorkResults.Complete, WorkStates.WORK_STATE_FILE_START);
            pstate.SetVector(WorkResults.Error, WorkStates.WORK_STATE_ERROR);
            pstate = m_Machine.AddHandler(WorkStates.WORK_STATE_COMPLETE, _WorkStateComplete, m_Data);
            pstate.SetVector(WorkResults.Complete, WorkStates.WORK_STATE_NONE);
            // Next sends the following file through FILE_START without a flush between files.
            pstate.SetVector(WorkResults.Next, WorkStates.WORK_STATE_FILE_START);
            pstate.SetVector(WorkResults.Error, WorkStates.WORK_STATE_ERROR);
            pstate = m_Machine.AddHandler(WorkStates.WORK_STATE_ERROR, _WorkStateError, m_Data);
            pstate.SetVector(WorkResults.Complete, WorkStates.WORK_STATE_FLUSH_TERM);
            pstate.SetVector(WorkResults.Error, WorkStates.WORK_STATE_NONE);
            pstate = m_Machine.AddHandler(WorkStates.WORK_STATE_FLUSH_TERM, _WorkStateFlush, m_Data);
            pstate.SetVector(WorkResults.Complete, WorkStates.WORK_STATE_NONE);
            // FLUSH_TERM returns to idle whatever its result, so a failing flush after an error
            // cannot loop back into error handling.
            pstate.SetVector(WorkResults.Error, WorkStates.WORK_STATE_NONE);
            // The machine is started before the worker thread, so the first Run call finds it
            // already in its initial state.
            m_Machine.Start();
            m_Thread.Start();
        }
        /// <summary>
        /// Routes finalization through Dispose, whose IsDisposed check makes a later second call
        /// return at once.
        /// </summary>
        ~ImageWriter() { Dispose(); }
        #endregion  // constructors/destructor

        #region method implementation
        /// <summary>
        /// Abort raises ThreadAbortException in the worker; _ThreadProc catches it and leaves its
        /// loop, and Join waits for that before the events are disposed.
        /// </summary>
        public void Dispose() {
            if (IsDisposed) return;
            IsDisposed = true;
            m_Thread.Abort();
            m_Thread.Join();
            m_Start.Dispose();
            m_Abort.Dispose();
        }
        /// <summary>
        /// Returns the result of m_Start.Set. A request made while a run is active leaves the event
        /// signalled, so idle takes it on its first wait after the run ends.
        /// </summary>
        public bool Start(string path, FirmwareImage img) {
            // The request is copied into the context only when the idle state takes it, so a run
            // in progress keeps its own instrument and image.
            m_StartPath = path;
            m_StartImg = img;
            m_Abort.Reset();
            return m_Start.Set();
        }
        /// <summary>
        /// Has no effect outside the bounce state. Start resets this event, so an earlier Abort
        /// cannot cancel a new run.
        /// </summary>
        public void Abort() {
            m_Abort.Set();
        }
        #endregion

        #region state machine processing handling
        /// <summary>
        /// Any exception other than a thread abort is reported through Error, and then Run is
        /// called again, so the worker keeps going.
        /// </summary>
        private void _ThreadProc() {
            bool running = true;
            while (running) {
                try { m_Machine.Run(); }
                catch (ThreadAbortException) { running = false; }
                catch (Exception x) { _OnError(x, "[ImageWriter._ThreadProc]"); }
            }
        }
        /// <summary>
        /// The first pass after entering idle releases the previous run's devices. Later passes
        /// wait up to 500 ms for a start request and return Pending if none arrives.
        /// </summary>
        private WorkResults _WorkStateIdle(StateMachine<WorkResults, WorkStates> Machine,
                                                StateMachine<WorkResults, WorkStates>.IContext Context) {
            WorkResults retval = WorkResults.Pending;
            IoContext ctx = Context as IoContext;
			if (ctx.IsTransitioning) {
				ctx.IsTransitioning = false;
				if (null != ctx.Visa) {
					try { ctx.Visa.Dispose(); ctx.Visa = null; }
					catch (ThreadAbortException) { throw; }
					catch {}
					// Usb is released only inside the Visa check, so it is disposed here only when
					// Visa was also open.
					try { ctx.Usb.Dispose(); ctx.Usb = null; }
					catch (ThreadAbortException) { throw; }
					catch {}
				}
			}
            else if (m_Start.WaitOne(500)) { // wake every half second to check for a start request
                // A start request only takes its path and image, builds the VISA and USB objects and
                // reads the serial; the serial is kept because the update device must later be
                // matched by serial as well as by vendor and product ID.
                try {
                    ctx.VisaPath = m_StartPath;
                    ctx.Img = m_StartImg;
                    ctx.Visa = new Instrument(ctx.VisaPath);
                    ctx.Usb = new WinUsb();
                    ctx.Serial = ctx.Visa.Serial;
                    retval = WorkResults.Complete;
                }
                catch (ThreadAbortException) { throw; }
                catch (Exception x) {
                    // If WinUsb was built but a later step threw, it is released here so the next
                    // start request creates a fresh one. The Error result re-enters idle, which
                    // releases Visa.
                    if (null != ctx.Usb) {
                        try {
                            ctx.Usb.Dispose();
                            ctx.Usb = null;
                        }
                        catch (ThreadAbortException) {}
                        catch {}
                    }
                    retval = _OnError(x, "ImageWriter._WorkStateIdle");
                }
            }
            return retval;
        }
		/// <summary>
		/// Reads the status byte and tests bit 0x80, which the messages call the error bit. For
		/// example, status 0x84 has it set, so Clear is sent. A second pass at least 1 s later must
		/// then find the bit clear, or the run fails.
		/// </summary>
		private WorkResults _WorkStateClearErrors(StateMachine<WorkResults, WorkStates> Machine, StateMachine<WorkResults, WorkStates>.IContext Context) {
			WorkResults retval = WorkResults.Pending;
			IoContext ctx = Context as IoContext;
			TimeSpan elapsed;
			ushort status = 0;
			if (ctx.IsTransitioning) {
				if (!ctx.Visa.ReadSTB(out status)) retval = _OnError("Unable to read status byte from the instrument");
				else if (0 != (0x80 & status)) {
					if (ctx.Visa.Clear()) { ctx.TimeRef = DateTime.Now; ctx.IsTransitioning = false; }
					else retval = _OnError("Unable to perform a USBTMC clear request");
				}
				else retval = WorkResults.Complete;
			}
			else {
				elapsed = DateTime.Now - ctx.TimeRef;
				// Passes before one second has gone by return Pending, which gives the clear
				// request time to take effect.
				if (elapsed.TotalSeconds >= 1) {
					if (ctx.Visa.ReadSTB(out status)) {
						if (0 == (0x80 & status)) retval = WorkResults.Complete;
						else retval = _OnError("Clearing the error queue did not clear the error condition");
					}
					else retval = _OnError("Unable to read STB to confirm EAV bit cleared");
				}
			}
			return retval;
		}
		private WorkResults _WorkStateGetData(StateMachine<WorkResults, WorkStates> Machine, StateMachine<WorkResults, WorkStates>.IContext Context) {
            WorkResults retval = WorkResults.Pending;
            IoContext ctx = Context as IoContext;
            // On the first pass TimeRef is left over from an earlier state, but elapsed is read
            // only in the polling branch, after TimeRef has been reset.
            TimeSpan elapsed = DateTime.Now - ctx.TimeRef;
			bool ok;
            if (ctx.IsTransitioning) {
                try {
                    ok = ctx.Visa.GetUpdateUid(out ctx.VendorID, out ctx.ProductID);
                    if (!ok) retval = _OnError("Unable to query instrument for update vendor and product ID.");
                    else {
                        ctx.IsTransitioning = false;
                        ctx.TimeRef = DateTime.Now;
                    }
                }
                catch (ThreadAbortException) { throw; }
                catch (Exception x) { retval = _OnError(x, "[ImageWriter._WorkStateGetData][Get uid]"); }
            }
            else if (elapsed.TotalMilliseconds > 500) {
                // About 500 ms after the query, the status byte is checked so that a failed query
                // is caught before update mode is requested.
                try {
                    ushort status = 0;
                    ok = ctx.Visa.ReadSTB(out status);
                    // Preset to Error because the two failure branches below discard the result of
                    // _OnError and rely on this value.
                    retval = WorkResults.Error;
                    if (!ok) _OnError("Unable to retrieve status byte to check for error after getting UID.");
                    else if (0 != (0x80 & status)) _OnError("Error bit was set after sending CAL:UID command");
                    else retval = WorkResults.Complete;
                }
                catch (ThreadAbortException) { throw; }
                catch (Exception x) { retval = _OnError(x, "[ImageWriter._WorkStateGetData][Get status byte]"); }
            }
            return retval;
        }
		private WorkResults _WorkStateBounce(StateMachine<WorkResults, WorkStates> Machine, StateMachine<WorkResults, WorkStates>.IContext Context) {
			WorkResults retval = WorkResults.Pending;
			IoContext ctx = Context as IoContext;
			if (ctx.IsTransitioning) {
				try {
					_OnUpdate(DataEventArgs.UpdateStates.UpdateMode);
					// Once this succeeds, the instrument is expected to leave and come back as a
					// different USB device, which the polling branch searches for.
					ctx.Visa.EnterUpdateMode(STR_CALMODE_PASSWD);
					ctx.IsTransitioning = false;
					ctx.TimeRef = DateTime.Now;
					_OnUpdate(DataEventArgs.UpdateStates.UpdateWait);
				}
				catch (ThreadAbortException) { throw; }
				catch (Exception x) { retval = _OnError(x, "[ImageWriter._WorkStateBounce][Send CAL:UPDATE]"); }
			}
			else {
				// The device list is re-read on every pass, so the device is found on the first
				// pass after it reattaches.
				IEnumerable<WinUsbDeviceInfo> avail = WinUsb.ListDevices();
				WinUsbDeviceInfo match = null;
				TimeSpan inc;
				foreach (WinUsbDeviceInfo target in avail) {
					if (target.idVendor != ctx.VendorID) continue;
					if (target.idProduct != ctx.ProductID) continue;
					// Matching on the serial as well keeps another instrument of the same model,
					// with the same IDs, from being chosen.
					if (target.Serial != ctx.Serial) continue;
					match = target;
					break;
				}
				if (null == match) {
					inc = DateTime.Now - ctx.TimeRef;
					// With no match and no timeout, the pass waits up to 100 ms for an abort. An
					// abort returns Error, which leads to ERROR_NOFLUSH and the Aborted update.
					if (inc.TotalSeconds > TMO_BOUNCE) retval = _OnError("Timeout occurred waiting for instrument to reattach in update mode.");
					else if (m_Abort.WaitOne(100)) retval = WorkResults.Error;
				}
				else {
					if (!ctx.Usb.Open(match.DevicePath)) retval = _OnError("Unable to open update device indicated");
					else {
						_OnUpdate(DataEventArgs.UpdateStates.Send);
						ctx.BytesSentMilestone = 0;
						ctx.BytesSent = 0;
						// The counters are set here, once the device is open, so FLUSH_INITIAL and
						// the file states start from zero progress and a full set of tries.
						ctx.BytesToSend = ctx.Img.FileBytes;
						ctx.FileNames = ctx.Img.Files;
						ctx.FileIndex = 0;
						ctx.TriesRemaining = FILE_TRY_LIMIT;
						retval = WorkResults.Complete;
					}
				}
			}
			return retval;
		}
        /// <summary>
        /// The first pass sends the flush request. Later passes require the device to report the
        /// idle state, and any other state ends the run.
        /// </summary>
        private WorkResults _WorkStateFlush(StateMachine<WorkResults, WorkStates> Machine, StateMachine<WorkResults, WorkStates>.IContext Context) {
			WorkResults retval = WorkResults.Pending;
            IoContext ctx = Context as IoContext;
            WinUsb.InstErrors proto;
            if (ctx.IsTransitioning) {
                if (!ctx.Usb.Flush(out proto)) retval = _OnError("Error sending flush command to target");
                else if (proto != WinUsb.InstErrors.WUSB_UPDATE_ERROR_NONE) retval = _OnError(string.Format("Received error code {0} from device after flush request", proto.ToString()));
                else ctx.IsTransitioning = false;
            }
			else {
				WinUsb.InstStates state;
				if (!ctx.Usb.GetState(out state, out proto)) retval = _OnError("Error retrieving instrument state");
				else if (state != WinUsb.InstStates.WUSB_UPDATE_STATE_IDLE) retval = _OnError(string.Format("Instrument not in correct state ({0})", state.ToString()));
				else retval = WorkResults.Complete;
			}
            return retval;
        }
        /// <summary>
        /// The first pass announces the current file to the device. Later passes wait for the
        /// device to reach the transfer state, tolerating read failures and wrong states for up to
        /// 5 s.
        /// </summary>
        private WorkResults _WorkStateFileStart(StateMachine<WorkResults, WorkStates> Machine, StateMachine<WorkResults, WorkStates>.IContext Context) {
			WorkResults retval = WorkResults.Pending;
            IoContext ctx = Context as IoContext;
			WinUsb.InstErrors proto;
			WinUsb.InstStates state;
            TimeSpan elapsed;
            if (ctx.IsTransitioning) {
                string nextFile = ctx.FileNames[ctx.FileIndex];
                // The stream is opened here only to get the file size and pass it to StartNewFile.
                // The finally block closes it, and FILE_SEND reopens the file.
                ctx.Stream = ctx.Img.GetStream(nextFile, ref ctx.ActiveFileSize);
                try {
                    if (ctx.Usb.StartNewFile(ctx.Stream, ctx.ActiveFileSize, nextFile, out proto)) {
                        if (proto == WinUsb.InstErrors.WUSB_UPDATE_ERROR_NONE) {
                            ctx.IsTransitioning = false;
                            ctx.TimeRef = DateTime.Now;
                            // Blocks the worker for 200 ms before polling starts, as the trailing
                            // comment explains.
                            Thread.Sleep(200);      // give file buffer time to stabilize
                        }
                        else retval = _OnError(string.Format("Error code {0} returned initiating new file transfer request", proto.ToString()));
                    }
                    else retval = _OnError("Unable to start new file transfer");
                }
                finally {
                    ctx.Stream.Dispose();
                    ctx.Stream = null;
                }
            }
			else {
				elapsed = DateTime.Now - ctx.TimeRef;
				// A failed state read is retried on later passes until 5000 ms have passed since
				// the request.
				if (!ctx.Usb.GetState(out state, out proto)) {
					if (elapsed.TotalMilliseconds > 5000) retval = _OnError("Unable to request target state");
				}
				else if (state != WinUsb.InstStates.WUSB_UPDATE_STATE_XFER) {
					if (elapsed.TotalMilliseconds > 5000) retval = _OnError(string.Format("Device is in the incorrect state.  Expected={0}, Actual={1}", WinUsb.InstStates.WUSB_UPDATE_STATE_XFER.ToString(), state.ToString()));
                    else if (state == WinUsb.InstStates.WUSB_UPDATE_STATE_WAIT_ADD) ctx.IsTransitioning = true;
				}
				else if (proto != WinUsb.InstErrors.WUSB_UPDATE_ERROR_NONE) retval = _OnError(string.Format("Device returned error {0} while requesting a new file transfer", proto.ToString()));
				else retval = WorkResults.Complete;
			}
			return retval;
        }
        /// <summary>
        /// Each pass writes one block of at most 1024 bytes. For a 2500-byte file the passes send
        /// 1024, 1024 and 452 bytes, and a fourth pass finds nothing left and completes.
        /// </summary>
        private WorkResults _WorkStateFileSend(StateMachine<WorkResults, WorkStates> Machine, StateMachine<WorkResults, WorkStates>.IContext Context) {
			WorkResults retval = WorkResults.Pending;
            IoContext ctx = Context as IoContext;
            if (ctx.IsTransitioning) {
                ctx.ActiveFileSent = 0;
                ctx.Stream = ctx.Img.GetStream(ctx.FileNames[ctx.FileIndex], ref ctx.ActiveFileSize);
                ctx.IsTransitioning = false;
            }
            // The remaining count shrinks only by the bytes Read actually returned, so a short
            // read is made up on later passes.
            if (ctx.ActiveFileSize > ctx.ActiveFileSent) {
                uint blockSize;
                int ioCount;
                int pct;
                blockSize = ctx.ActiveFileSize - ctx.ActiveFileSent;
                if (blockSize > 1024) blockSize = 1024;
                byte[] buf = new byte[blockSize];
                try {
                    ioCount = ctx.Stream.Read(buf, 0, (int)blockSize);
                    if (!ctx.Usb.WriteBlock(buf, ioCount)) {
                        ctx.Stream.Dispose();
                        ctx.Stream = null;
                        retval = _OnError("Unable to send file block to the target");
                    }
                    else {
                        ctx.ActiveFileSent += (uint)ioCount;
                        ctx.BytesSent += (uint)ioCount;
                        // Example: 3000 of 12000 bytes sent gives 25. The clamp keeps the reported
                        // value within 0 to 100.
                        pct = (int)(((double)ctx.BytesSent / ctx.BytesToSend) * 100.0);
                        if (pct < 0) pct = 0;
                        else if (pct > 100) pct = 100;
                        _OnUpdate(pct);
                    }
                }
                catch (ThreadAbortException) { throw; }
                catch (Exception x) {
                    ctx.Stream.Dispose();
                    ctx.Stream = null;
                    retval = _OnError(x, "Unable to read next data block from file, or unable to send next block to target");
                }
            }
            else {
                // Completion is reported on the pass after the last block is written, and the
                // stream is closed here.
                ctx.Stream.Dispose();
                ctx.Stream = null;
                retval = WorkResults.Complete;
            }
            return retval;
        }
        /// <summary>
        /// Polls until the device leaves the verify state. Complete with no error finishes the
        /// file; Complete with an error uses up one try; any other state ends the run.
        /// </summary>
        private WorkResults _WorkStateFileVerify(StateMachine<WorkResults, WorkStates> Machine, StateMachine<WorkResults, WorkStates>.IContext Context) {
			WorkResults retval = WorkResults.Pending;
            IoContext ctx = Context as IoContext;
			WinUsb.InstStates state;
            WinUsb.InstErrors err;
			if (!ctx.Usb.GetState(out state, out err)) retval = _OnError("Unable to read target state after file transfer");
			else if (state == WinUsb.InstStates.WUSB_UPDATE_STATE_VERIFY) {
                _OnUpdate(DataEventArgs.UpdateStates.Verify);
				// A Verify update is raised on every poll, and the 100 ms sleep sets the polling
				// rate.
				Thread.Sleep(100);
			}
			else if (state == WinUsb.InstStates.WUSB_UPDATE_STATE_COMPLETE) {
                if (err == WinUsb.InstErrors.WUSB_UPDATE_ERROR_NONE) retval = WorkResults.Complete;
                else {
                    // Trace: from 3, a first failure leaves 2 and a second leaves 1, each giving
                    // Retry. A third failure leaves 0 and ends the run.
                    --ctx.TriesRemaining;
                    if (ctx.TriesRemaining > 0) {
                        ctx.BytesSent = ctx.BytesSentMilestone;
                        retval = WorkResults.Retry;
                    }
                    else retval = _OnError(string.Format("Out of retries on file {0}, {1}.", ctx.FileIndex, ctx.FileNames[ctx.FileIndex]));
                }
			}
			else retval = _OnError(string.Format("After file transfer, instrument went to state {0}", state.ToString()));
			return retval;
		}
        /// <summary>
        /// The first pass sends the confirmation request. The second requires the device to be idle
        /// with no error, and then either moves to the next file or finishes the run.
        /// </summary>
        private WorkResults _WorkStateComplete(StateMachine<WorkResults, WorkStates> Machine, StateMachine<WorkResults, WorkStates>.IContext Context) {
			WorkResults retval = WorkResults.Pending;
            IoContext ctx = Context as IoContext;
			WinUsb.InstErrors err;
            if (ctx.IsTransitioning) {
                if (!ctx.Usb.Complete(out err)) retval = _OnError("IO error submitting confirmation request to the target");
                else if (WinUsb.InstErrors.WUSB_UPDATE_ERROR_NONE != err) retval = _OnError(string.Format("Protocol error {0} sending confirmation request to target", err.ToString()));
                else ctx.IsTransitioning = false;
            }
			else {
				WinUsb.InstStates state;
				if (!ctx.Usb.GetState(out state, out err)) retval = _OnError("IO error validating target state after confirmation");
				else if ((WinUsb.InstErrors.WUSB_UPDATE_ERROR_NONE != err)) retval = _OnError(string.Format("Error {0} returned from target when requesting file confirmation", err.ToString()));
				else if (WinUsb.InstStates.WUSB_UPDATE_STATE_IDLE != state) retval = _OnError(string.Format("Invalid target state {0} after requesting file confirmation", state.ToString()));
				else {
					// FileIndex is advanced only after the device confirms, so a failed
					// confirmation leaves it on the file just sent.
					++ctx.FileIndex;
					if (ctx.FileIndex < (uint)ctx.FileNames.Length) {
						retval = WorkResults.Next;
                        // The milestone moves to the start of the next file, so a later retry
                        // rewinds progress only for that file.
                        ctx.BytesSentMilestone = ctx.BytesSent;
                    }
					else {
						retval = WorkResults.Complete;
						// Done is raised only after the last file is confirmed; the Complete
						// result then returns to idle, which releases the devices.
						_OnUpdate(DataEventArgs.UpdateStates.Done);
					}
				}
			}
			return retval;
		}
        /// <summary>
        /// Reports the Error update state and returns Complete, which leads to FLUSH_TERM and then
        /// back to idle.
        /// </summary>
        private WorkResults _WorkStateError(StateMachine<WorkResults, WorkStates> Machine, StateMachine<WorkResults, WorkStates>.IContext Context) {
			WorkResults retval = WorkResults.Complete;
            _OnUpdate(DataEventArgs.UpdateStates.Error);
			return retval;
        }
        /// <summary>
        /// Reports Aborted for every failure before the device is opened, not only for user aborts,
        /// and then returns to idle.
        /// </summary>
        private WorkResults _WorkStateErrorNoFlush(StateMachine<WorkResults, WorkStates> Machine, StateMachine<WorkResults, WorkStates>.IContext Context) {
            WorkResults retval = WorkResults.Complete;
            _OnUpdate(DataEventArgs.UpdateStates.Aborted);
            return retval;
        }

        #endregion  // state machine processing handling
        #endregion  // member state and methods
    }
}
