using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32.SafeHandles;
using Obrotro.CCM.ClientLibrary;
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.RedirectionManager
{
    /// <summary>
    /// Runs one named-pipe channel per session and channel name. Messages are framed by a
    /// fixed-size Size header, and the pipe is rebuilt after each disconnect.
    /// </summary>
    public abstract class RedirectionManagerBase : IDisposable
    {
        // Size info
        private static readonly int SizeInfoLength = "<Size>0xTTTTTTTT</Size>".Length;

        #region Instance variables

        private readonly uint sessionId;

        // Encapsulation for the above variables is intentionally left out as none are (or should be) of interest to any subtype.
        protected Controller _Controller = null;

        protected bool isActive = false;

        // Unmanaged VC named pipe
        private FileStream pipeFStream = null;
        private SafeFileHandle pipeHandle = null;

        // Use a cancellation token source object in the various asynchronous operations that
        // are occurring to make it easier to manage stopping these background threads
        protected readonly CancellationTokenSource _cancelTokenSource = null;

        // Allow the shutdown of the object to be told via wait-object
        protected TaskCompletionSource<int> _CancelTsc = null;

        /// <summary>
        /// Completes only on cancellation and serves as the second arm of every WhenAny, so no wait
        /// outlives Stop.
        /// </summary>
        protected Task<int> _WaitForCancelAsync = null;

        // Keep track of this session's single-instance event object (in gobal space) 
        private EventWaitHandle evtHandleSessionRedirManagerRunning = null;
        private bool evtCreatedNew = false;
        private string evtName = "";
        #endregion

        public delegate void Delegate_for_OnStatusChanged(uint sessionUniqueId);
        public Delegate_for_OnStatusChanged StatusActiveChanged;

        public delegate void Delegate_for_OnStopped(uint sessionUniqueId);
        public Delegate_for_OnStopped Stopped;

        protected abstract void ProcessData(byte[] data);
        protected abstract void PipeStateChange(bool newActiveState);

        
        protected RedirectionManagerBase(uint SessionId, string chName, bool singleton, Controller controller)
        {
            using (TraceModule.TraceEntryExit())
            {
                TraceModule.TraceInformation("Entry with session id {0}, channel {1}, singleton {2}", SessionId, chName, singleton);

                // Assume singleton is not encforced
                sessionId = SessionId;
                ChannelName = chName;
                evtName = "";
                _Controller = controller;

                _cancelTokenSource = new CancellationTokenSource();

                // Wait handle to ensure that only *one* session redir manager runs per session
                // Singleton is enfored global because the channel name is registered with VD
                // via the global setting.
                bool okToContinue = false;
                if (singleton)
                {
                    // Example: session 2 with channel " CH1 " gives
                    // "Global\ObrotroRedirectionManager-2-CH1". The Global prefix makes the name
                    // visible across all sessions.
                    evtName = $"Global\\ObrotroRedirectionManager-{sessionId.ToString()}-{ChannelName.Trim()}";
                    TraceModule.TraceInformation("Use event {0} to enforce singleton", evtName);
                    try
                    {
                        // Set up the event entry.  Initial state is not signalled, methods called
                        // are WaitOne (wait for event), Set (signal the event), and Reset
                        // (puts into not-signalled state)
                        evtHandleSessionRedirManagerRunning = new EventWaitHandle(false,
                                                                                  EventResetMode.ManualReset,
                                                                                  evtName,
                                                                                  out evtCreatedNew);
                        // Only the instance that actually created the global event may run.
                        // Finding it already present means another holder of this name is alive,
                        // in any process.
                        okToContinue = evtCreatedNew;
                        TraceModule.TraceInformation("Event {0}", evtCreatedNew ? "is new" : "already exists");
                    }
                    catch (Exception ex)
                    {
                        okToContinue = false;
                        TraceModule.TraceInformation("Exception occurred while creating the event: {0}", ex.Message);
                    }
                }
                else
                {
                    okToContinue = true;
                }

                if (!okToContinue)
                {
                    // Cancelling here is permanent, because a CancellationTokenSource cannot be
                    // reset. KeepAlive stays false for the life of this object, so RunAsync
                    // returns without opening a pipe.
                    _cancelTokenSource.Cancel();
                }

                TraceModule.TraceInformation("Exit (KeepAlive {0})", KeepAlive);
            }
        }

        #region Properties

        /// <summary>
        /// Derived solely from the token source: true until the constructor or Stop cancels it, and
        /// never true again afterwards.
        /// </summary>
        protected bool KeepAlive => !_cancelTokenSource.IsCancellationRequested;

        public string ChannelName { get; private set; }
        protected string PipeName { get; private set; }

        public uint SessionId => sessionId;

        #endregion


        public bool IsActive()
        {
            return isActive;
        }


        /// <summary>
        /// Any code other than the two handled leaves t null, and the marshaller then throws. The
        /// native function must stay callable while it is subscribed.
        /// </summary>
        public void RegisterEventHandler(ManagerEventHandler code, IntPtr ptrNativeFunction)
        {
            Type t = null;
            switch (code)
            {
                case ManagerEventHandler.OnStatusChanged:
                    t = typeof(Delegate_for_OnStatusChanged);
                    break;
                case ManagerEventHandler.OnStopped:
                    t = typeof(Delegate_for_OnStopped);
                    break;
            }

            // Register for the given callback...note that the returned delegate is not ignored.
            RegisterEventHandler(code, Marshal.GetDelegateForFunctionPointer(ptrNativeFunction, t));
        }

        /// <summary>
        /// Unknown codes are ignored. A delegate of the wrong type throws InvalidCastException.
        /// </summary>
        public void RegisterEventHandler(ManagerEventHandler code, Delegate method)
        {
            switch (code)
            {
                case ManagerEventHandler.OnStatusChanged:
                    StatusActiveChanged += (Delegate_for_OnStatusChanged)method;
                    break;
                case ManagerEventHandler.OnStopped:
                    Stopped += (Delegate_for_OnStopped)method;
                    break;
            }
        }


        /// <summary>
        /// async void: callers cannot await this or see its exceptions. It loops until KeepAlive
        /// turns false.
        /// </summary>
        public async void RunAsync()
        {
            using (TraceModule.TraceEntryExit())
            {
                // If the running instance of the redirection manager is NOT using named pipes ... do **not** run
                if (ChannelName == Constants.VC_INVALID)
                {
                    TraceModule.TraceInformation("Not using NP for manager: [ManagerType: {0}]", this.GetType());
                    return;
                }

                // Create a new task/completionSource (use completion source to hook withr a cancellation token)
                _CancelTsc = new TaskCompletionSource<int>();
                _WaitForCancelAsync = _CancelTsc.Task;

                CancellationToken cancelToken = _cancelTokenSource.Token;
                // If the token is already cancelled (singleton refused or Stop called first), the
                // callback runs immediately. _WaitForCancelAsync then completes at once.
                cancelToken.Register(() => _CancelTsc.SetResult(0));

                while (KeepAlive)
                {
                    // Try/finally to guarantee proper release of resources
                    try
                    {
                        try
                        {
                            TraceModule.TraceInformation("Attempt to establish pipe connection: [ManagerType: {0}]", this.GetType());

                            // WhenAny does not rethrow from the losing or faulted task, so the
                            // TaskCanceledException from the delay is not observed. KeepAlive is
                            // re-checked to tell which arm finished.
                            await Task.WhenAny(WaitForChannelReadyAsync(_cancelTokenSource.Token), _WaitForCancelAsync).ConfigureAwait(false);

                            // Should we keep processing...or not?
                            if (!KeepAlive)
                            {
                                break;
                            }

                            // Support using full duplex pipes ... do not open existing pipes for same vcID concurrently
                            // Wait for an unused pipe handle to appear (NOTE: this loop allows run-time granting of permissions *after* process birth).
                            await Task.WhenAny(WaitForNamedPipeReadyAsync(_cancelTokenSource.Token), _WaitForCancelAsync).ConfigureAwait(false);

                            if (!KeepAlive)
                            {
                                break;
                            }

                            // The pipe to be used is ready.  Signal MFDVWd.exe (CCM...VcServer.dll) to create
                            // the other end.

                            TraceModule.TraceInformation("Signaling the virtual channel to create the communication channel");
                            CcmSdk.CreateChannelPipe(SessionId, ChannelName, PipeName, out bool vcReady);

                            // Exit the loop if shutting down, being closed...etc
                            if (!KeepAlive)
                            {
                                break;
                            }

                            // Verify that the MFDVwd/VcServer/VcExe was actually created and using PipeName to communicate.
                            if (!vcReady)
                            {
                                TraceModule.TraceWarning("Channel wasn't created");
                                // continue still runs the finally block: a 200 ms delay, then the
                                // pipe handle is closed so the next pass creates a fresh pipe.
                                continue;
                            }

                            // Create a filestream over the pipe for async operations
                            TraceModule.TraceInformation("Creating file stream over pipe");

                            // After this no other process may use the pipe....use a 1024 buffer cause this
                            // is expected to have small amounts of data. Async operations are to be used.
                            pipeFStream = new FileStream(pipeHandle, FileAccess.ReadWrite,
                                            bufferSize: 1024, true);

                            // Tell instance of redirection manager that the communication channel is open.
                            PipeStateChange(true);

                            // ReceiveLoopAsync catches its own exceptions, so returning means
                            // either shutdown or a broken pipe. The outer loop then repeats the
                            // whole handshake with a new pipe name.
                            await Task.WhenAny(ReceiveLoopAsync(_cancelTokenSource.Token), _WaitForCancelAsync).ConfigureAwait(false);

                            // Indicate that the pipe is no longer in use
                            PipeStateChange(false);

                            // Exit the loop if shutting down, being closed...etc
                            if (!KeepAlive)
                            {
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            TraceModule.TraceError("Exception occurred: {0}", ex.Message);
                            PipeStateChange(false);
                        }
                    }
                    finally
                    {
                        // This method is running as a background task (explicitly). Waiting here precludes
                        // forever spinning on the while loop at the top.
                        await Task.Delay(200).ConfigureAwait(false);

                        // Both fields are reset to null so the next pass starts with a new handle
                        // and stream.
                        if (pipeHandle != null)
                        {
                            TraceModule.TraceInformation("Closing the named pipe: [handle: {0}]", pipeHandle.DangerousGetHandle().ToInt64());
                            UnsafeNamedPipe.ClosePipe(pipeHandle);
                            pipeHandle = null;
                        }

                        if (pipeFStream != null)
                        {
                            TraceModule.TraceInformation("Disposing of the file stream");
                            pipeFStream.Dispose();
                            pipeFStream = null;
                        }
                    }
                } // while (KeepAlive)
            } // using...
        }

        // Create a task that awaits for the specific channel becoming visible to RM
        private async Task WaitForChannelReadyAsync(CancellationToken cancelToken)
        {
            while (KeepAlive)
            {
                // Zero means the channel is not registered yet. A non-zero number does not imply
                // the channel is physically connected.
                CcmSdk.GetGlobalChannelNumber(SessionId, ChannelName, out uint vcId);

                // NOTE: VC number is returned if the VC is registered with MTVD...not if the channel
                // is actually physically connected.
                // This is important to distinguish because MTVD registers higher-level channels
                // early in processing while the kernel-mode WdVc won't be visible yet.
                if (vcId != 0)
                {
                    TraceModule.TraceInformation("Virtual channel {0}({1}) is ready.", ChannelName, vcId);
                    break;
                }
                else
                {
                    // The one-second delay honours the token, so shutdown ends this wait with
                    // TaskCanceledException. RunAsync does not observe it.
                    TraceModule.TraceInformation("Waiting for VC to have loaded.");

                    // Inject a delay so that looping doesn't hog the CPU
                    // Exit the loop if shutting down, being closed...etc
                    await Task.Delay(TimeSpan.FromSeconds(1), cancelToken).ConfigureAwait(false);
                }
            }
        }

        // Create a task that awaits for the specific channel's named pipe to become visible to RM
        private async Task WaitForNamedPipeReadyAsync(CancellationToken cancelToken)
        {
            // Support using full duplex pipes ... do not open existing pipes for same vcID concurrently
            // Wait for an unused pipe handle to appear (NOTE: this loop allows run-time granting of permissions *after* process birth).
            do
            {
                // Use a datestamp based name so that a new named pipe will be created each time through.
                // This is necessary because of cases where VD disconnects and then re-connects. In which
                // case every time re-connect happens, the handle must be first recreated (otherwise the
                // underlying create file operation waiting on the pipe by name will fail.
                PipeName = $@"\\.\pipe\ObrotroRedirectionManager-{ChannelName.Trim()}-0x{Convert.ToString(DateTime.Now.Ticks, toBase: 16)}";
                // Ticks in lowercase hex give each attempt a distinct name, e.g.
                // "\\.\pipe\ObrotroRedirectionManager-ABC-0x" followed by the current tick count.
                TraceModule.TraceInformation("Attempting to create pipe {0}", PipeName);

                // The handle is replaced on every attempt. The 200 ms delay below runs even after
                // success, and cancellation makes it throw, so the trace after the loop is
                // skipped.
                pipeHandle = UnsafeNamedPipe.CreateVCPipe(PipeName);

                // Inject a delay so that looping doesn't hog the CPU
                // Exit the loop if shutting down, being closed...etc
                await Task.Delay(TimeSpan.FromMilliseconds(200), cancelToken).ConfigureAwait(false);
            } while (KeepAlive && pipeHandle.IsInvalid);

            TraceModule.TraceInformation("Named pipe created: [handle: {0}]", (long)pipeHandle.DangerousGetHandle());
        }

        private bool WaitForNamedPipeStreamReady(int timeoutMilliseconds = 5000)
        {
            int totalSlept = 0;
            int interval = 50;

            // Polls every 50 ms, blocking the calling thread. The default 5000 ms allows at most
            // 100 sleeps.
            while (totalSlept < timeoutMilliseconds && (pipeFStream == null))
            {
                Thread.Sleep(interval);
                totalSlept += interval;
            }

            // False means the stream was still absent when the timeout ran out.
            return totalSlept < timeoutMilliseconds;
        }


        // Task to receive messages from the pipe and hand each one to the sub-class.
        private async Task ReceiveLoopAsync(CancellationToken cancelToken)
        {
            using (TraceModule.TraceEntryExit())
            {
                try
                {
                    while (KeepAlive)
                    {
                        Task<byte[]> readMessageTask = ReadMessageAsync(cancelToken);
                        await Task.WhenAny(readMessageTask, _WaitForCancelAsync).ConfigureAwait(false);

                        // Should we keep processing...or not?
                        if (!KeepAlive)
                        {
                            return;
                        }

                        // KeepAlive was true after WhenAny, so the read task is the one that
                        // finished. If it faulted, Result throws AggregateException, which ends
                        // the loop below.
                        byte[] buffer = readMessageTask.Result;

                        // Provide the received data to the sub-class
                        ProcessData(buffer);
                    }
                }
                catch (Exception ex)
                {
                    TraceModule.TraceError("Exception: {0}", ex.Message);
                }
            }
        }

        // Asynchronously read a message from the pipe.  The length of the message is expected to be
        // at the start of the data.
        //
        // NOTES:
        //
        // There is no reliable way (on a data channel without built-in message framing
        // mechanisms) to partition it into messages. (As the protocol and channel in question
        // requires DEFINITELY no other data besides messages being exchanged, the mechanism of
        // "throw anything extra away" is also no option. So we are left with the need to use a length
        // prefixed message). And even then you can't tell apart message bodies from message headers in
        // the presence of corruption - so things really do get broken at that level.)
        //
        // In this case the size element is expected to be fixed at 23 characters i.e. "<Size>0xFFFFFFFF</Size>"
        // because the unmanaged code that's interoperating with this is basically hard-coded to send (and
        // interpret) data in this format.
        //
        // The Async method issues a task to read a size:0xNNNNNNNN, and then there are two additional
        // possibilities:
        //      (a) The task completes with the number of bytes expected to be read
        //      (b) The alternative is that a cancellation request comes in from the application.
        //
        // The cancellation token allows the read task to stop in the middle of processing
        private async Task<byte[]> ReadMessageAsync(CancellationToken cancelToken)
        {
            using (TraceModule.TraceEntryExit())
            {
                try
                {
                    // Sanity check ... before doing any work
                    if (pipeHandle.IsClosed)
                    {
                        throw new Exception("Pipe handle is closed: [PipeName: " + PipeName + "]");
                    }

                    TraceModule.TraceInformation("Attempt to read <Size> element from pipe: [PipeName: {0}, Size: {1} bytes]", PipeName, SizeInfoLength);
                    Task<(byte[] sizeBuf, int cnt)> readSizeTask = ReadAsync(SizeInfoLength, cancelToken);
                    await Task.WhenAny(readSizeTask, _WaitForCancelAsync);

                    // Should we keep processing...or not?
                    if (!KeepAlive)
                    {
                        return null;
                    }

                    (byte[] sizeBuf, int cnt) = readSizeTask.Result;
                    // The header is always exactly SizeInfoLength (23) bytes, e.g.
                    // "<Size>0x0000001A</Size>" announces a 26-byte payload. A shorter count means
                    // the stream ended mid-header.
                    if (cnt != SizeInfoLength)
                    {
                        throw new Exception("The <Size> element was not large enough: [PipeName: " + PipeName + "]");
                    }

                    // ParseSize returns 0 when no Size element is found, so a missing element and
                    // an explicit zero are both rejected here. Convert.ToInt32 with base 16
                    // accepts the "0x" prefix and reads eight hex digits as two's complement, so
                    // 0x80000000 and above come out negative and are rejected too.
                    int dataLen = ParseSize(sizeBuf);
                    if (dataLen <= 0)
                    {
                        throw new Exception(@"The parsed <Size> element is not a positive integer: [PipeName: " + PipeName + "]");
                    }

                    TraceModule.TraceInformation(@"Attempt to read data element from pipe: [PipeName: {0}, Size: {1} bytes]", PipeName, dataLen);
                    Task<(byte[] dataBuf, int cnt)> readDataTask = ReadAsync(dataLen, cancelToken);
                    await Task.WhenAny(readDataTask, _WaitForCancelAsync).ConfigureAwait(false);

                    // Should we keep processing...or not?
                    if (!KeepAlive)
                    {
                        return null;
                    }

                    (byte[] dataBuf, int iCount) = readDataTask.Result;
                    // Only a read of zero bytes is rejected here.
                    if (iCount == 0)
                    {
                        throw new Exception("Read zero bytes from the pipe: [PipeName: " + PipeName + "]");
                    }

                    return dataBuf;
                }
                catch (Exception ex)
                {
                    TraceModule.TraceError("Exception: {0}", ex.Message);
                    // This marks the pipe inactive before rethrowing. RunAsync calls
                    // PipeStateChange(false) again afterwards, so implementations must tolerate
                    // repeated false notifications.
                    PipeStateChange(false);
                    throw;
                }
            }
        }

        private async Task<(byte[], int)> ReadAsync(int count, CancellationToken cancelToken)
        {
            byte[] buffer = new byte[count];

            // Read pipe data until the buffer is full, as a message may arrive in several pieces
            int cnt = 0;
            int read;
            // The loop stops early only when ReadAsync returns 0 (end of stream). The buffer is
            // always count bytes long, and cnt says how many were filled.
            while (cnt < count && (read = await pipeFStream.ReadAsync(buffer, cnt, buffer.Length - cnt, cancelToken).ConfigureAwait(false)) > 0)
            {
                cnt += read;
            }

            return new(buffer, cnt);
        }

        // Parse the hexadecimal value of the <Size> element.
        private int ParseSize(byte[] buffer)
        {
            int result;
            using var stm = new MemoryStream(buffer);
            using var xmlInStream = XmlReader.Create(stm);

            result = 0;
            // ReadToDescendant positions on the Size element and Read moves onto its text node,
            // whose value is parsed.
            if (xmlInStream.ReadToDescendant("Size") && xmlInStream.Read())
            {
                result = Convert.ToInt32(xmlInStream.Value, 16);
            }

            return result;
        }


        // Sends data over the named pipe, prefixed with its <Size> element.
        protected virtual void TransmitData(string data)
        {
            using (TraceModule.TraceEntryExit())
            {
                // Trying to write to a Closed pipe causes an IO exception...which isn't very helpful.
                if (pipeHandle?.IsClosed == true)
                {
                    TraceModule.TraceError("Closed pipe detected");
                    PipeStateChange(false);
                    return;
                }

                // After Stop, nothing is sent and no notification is raised.
                if (KeepAlive)
                {
                    // Use gate function to prevent starting to transmit until pipe is completely open
                    if (!WaitForNamedPipeStreamReady())
                    {
                        TraceModule.TraceWarning("Pipe not ready detected [channel: {0}]", ChannelName);
                        PipeStateChange(false);
                        return;
                    }

                    try
                    {
                        var sb = new StringBuilder();

                        // Prepend the data to be transmitted with the length of data in UTF-8 bytes '<Size>0xTTTTTTTT</Size>'.
                        sb.Append("<Size>0x");
                        // The size counts UTF-8 bytes, not characters: a payload of "é" is one
                        // char but two bytes, giving "<Size>0x00000002</Size>". The invariant
                        // format keeps the digits independent of the thread culture.
                        sb.Append(Encoding.UTF8.GetByteCount(data).ToString("X8", System.Globalization.NumberFormatInfo.InvariantInfo));
                        sb.Append("</Size>");

                        // payload
                        sb.Append(data);

                        // Write the string to the pipe
                        WriteImpl(Encoding.UTF8.GetBytes(sb.ToString()));
                    }
                    catch (Exception ex)
                    {
                        TraceModule.TraceError("Exception: {0}", ex.Message);
                        PipeStateChange(false);
                        return;
                    }
                }
            }

            void WriteImpl(byte[] buffer)
            {
                // Synchronous write, keep the pipe open
                pipeFStream.Write(buffer, 0, buffer.Length);
                // Flush pushes out the FileStream's own 1024-byte buffer so the whole message
                // reaches the pipe now. The write blocks the caller.
                pipeFStream.Flush();
            }
        }

        public virtual void Stop()
        {
            using (TraceModule.TraceEntryExit())
            {
                try
                {
                    // This completes _CancelTsc through the registered callback, releasing every
                    // WhenAny wait in the loops. It throws ObjectDisposedException if Dispose
                    // already ran, hence the catch.
                    _cancelTokenSource.Cancel();
                }
                catch (Exception ex)
                {
                    TraceModule.TraceError("Exception communicating cancellation request: {0}", ex.Message);
                }

                // The subclass is told the pipe is down even if it never opened.
                PipeStateChange(false);
            }
        }

        // Show popup and then update status
        protected void ShowPopup(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            using (TraceModule.TraceEntryExit())
            {
                TraceModule.TraceInformation("Text: {0}", text);

                // isActive is false only while the modal box is open and is set to true afterwards
                // whatever it was before. Listeners are notified on both transitions.
                isActive = false;
                OnStatusActiveChanged();
                MessageBox.Show(owner, text, caption, buttons, icon);
                isActive = true;
                OnStatusActiveChanged();
            }
        }

        protected DialogResult ShowDialog(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            using (TraceModule.TraceEntryExit())
            {
                TraceModule.TraceInformation("Text: {0}", text);

                // Same active-state bracketing as ShowPopup, returning the button the user chose.
                isActive = false;
                OnStatusActiveChanged();
                DialogResult dlgResult = MessageBox.Show(owner, text, caption, buttons, icon);
                isActive = true;
                OnStatusActiveChanged();
                return dlgResult;
            }
        }

        protected void OnStatusActiveChanged()
        {
            using (TraceModule.TraceEntryExit())
            {
                // The local copy keeps an unsubscribe between the null check and the call from
                // invoking null.
                var handler = StatusActiveChanged;
                handler?.Invoke(sessionId);
            }
        }

        protected void OnStopped()
        {
            using (TraceModule.TraceEntryExit())
            {
                var handler = Stopped;
                handler?.Invoke(sessionId);
            }
        }

        // IDisposeable

        protected virtual void Dispose(bool disposing)
        {
            using (TraceModule.TraceEntryExit())
            {
                TraceModule.TraceInformation("Disposing: {0}", disposing);

                // The controller reference is dropped even on the finalizer path. Managed objects
                // are released only when disposing.
                _Controller = null;

                if (disposing)
                {
                    _cancelTokenSource?.Dispose();

                    // Closing this process's handle lets a later instance recreate the singleton
                    // event once no other handle remains.
                    evtHandleSessionRedirManagerRunning?.Close();
                    evtHandleSessionRedirManagerRunning = null;
                }
            }
        }

        public virtual void Dispose()
        {
            using (TraceModule.TraceEntryExit())
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }
    }
}
