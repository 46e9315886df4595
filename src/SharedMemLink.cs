/*
 * Wraps a native shared-memory library as a one-way packet link. SharedMemNative picks the Linux
 * or Windows import set from the OS and forwards each call to it. SharedMemLink creates a
 * shared-memory instance as sender or receiver and starts one background thread. The receive
 * thread copies each packet read from the region into a bounded concurrent queue, and the send
 * thread writes packets that SendAsync queued into the region. Receiving callers poll
 * StageNextData, then decode the staged bytes through a native scratch buffer, while
 * NativeEndPoint turns a raw address byte array into an IPEndPoint.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using Debug = UnityEngine.Debug;
using System.Net;

namespace Pr0Drone
{

    /// <summary>
    /// Each public method checks UnixMode and calls the same-named import in the matching nested
    /// class, so callers never choose a library file themselves.
    /// </summary>
    internal static class SharedMemNative
    {

        /// <summary>
        /// Set once by the static constructor: true only on Linux, and false on Windows and on any
        /// other OS, so every non-Linux platform uses the Windows imports.
        /// </summary>
        public static readonly bool UnixMode;

        static SharedMemNative()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                UnixMode = true;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                UnixMode = false;
            }
        }

        /// <summary>
        /// Signatures match SharedMemWin exactly, which lets the dispatchers forward their
        /// arguments unchanged.
        /// </summary>
        private static class SharedMemLinux
        {
            private const string LibName = "libsimitlsharedmem.so";

            [DllImport(LibName, EntryPoint = "SimITLMemCreate", SetLastError = true)]
            public static extern IntPtr SimITLMemCreate(int bufferSize, string identifier);

            [DllImport(LibName, EntryPoint = "SimITLMemOpen", SetLastError = true)]
            public static extern IntPtr SimITLMemOpen(int bufferSize, string identifier);

            [DllImport(LibName, EntryPoint = "SimITLMemDestroy", SetLastError = true)]
            public static extern void SimITLMemDestroy(IntPtr instance);

            [DllImport(LibName, EntryPoint = "SimITLMemRead", SetLastError = true)]
            public static extern int SimITLMemRead
                (IntPtr instance, byte[] dest, int bytes);

            [DllImport(LibName, EntryPoint = "SimITLMemWrite", SetLastError = true)]
            public static extern int SimITLMemWrite
                (IntPtr instance, byte[] src, int bytes);

        }

        private static class SharedMemWin
        {
            private const string LibName = "libsimitlsharedmem.dll";

            [DllImport(LibName, EntryPoint = "SimITLMemCreate", SetLastError = true)]
            public static extern IntPtr SimITLMemCreate(int bufferSize, string identifier);

            [DllImport(LibName, EntryPoint = "SimITLMemOpen", SetLastError = true)]
            public static extern IntPtr SimITLMemOpen(int bufferSize, string identifier);

            [DllImport(LibName, EntryPoint = "SimITLMemDestroy", SetLastError = true)]
            public static extern void SimITLMemDestroy(IntPtr instance);

            [DllImport(LibName, EntryPoint = "SimITLMemRead", SetLastError = true)]
            public static extern int SimITLMemRead
                (IntPtr instance, byte[] dest, int bytes);

            [DllImport(LibName, EntryPoint = "SimITLMemWrite", SetLastError = true)]
            public static extern int SimITLMemWrite
                (IntPtr instance, byte[] src, int bytes);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static IntPtr SimITLMemCreate(int bufferSize, string identifier)
        {
            if (UnixMode)
            {
                return SharedMemLinux.SimITLMemCreate(bufferSize, identifier);
            }
            else
            {
                return SharedMemWin.SimITLMemCreate(bufferSize, identifier);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static IntPtr SimITLMemOpen(int bufferSize, string identifier)
        {
            if (UnixMode)
            {
                return SharedMemLinux.SimITLMemOpen(bufferSize, identifier);
            }
            else
            {
                return SharedMemWin.SimITLMemOpen(bufferSize, identifier);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static void SimITLMemDestroy(IntPtr instance)
        {
            if (UnixMode)
            {
                SharedMemLinux.SimITLMemDestroy(instance);
            }
            else
            {
                SharedMemWin.SimITLMemDestroy(instance);
            }
        }

        /// <summary>
        /// ReceiveThread treats a positive result as the byte count of one packet copied into dest,
        /// and zero or a negative value as nothing pending.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static int SimITLMemRead(IntPtr instance, byte[] dest, int bytes)
        {
            if (UnixMode)
            {
                return SharedMemLinux.SimITLMemRead(instance, dest, bytes);
            }
            else
            {
                return SharedMemWin.SimITLMemRead(instance, dest, bytes);
            }
        }

        /// <summary>
        /// SendThread treats a result smaller than the packet length as a failed write.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static int SimITLMemWrite(IntPtr instance, byte[] src, int bytes)
        {
            if (UnixMode)
            {
                return SharedMemLinux.SimITLMemWrite(instance, src, bytes);
            }
            else
            {
                return SharedMemWin.SimITLMemWrite(instance, src, bytes);
            }
        }


    }

    /// <summary>
    /// Builds an IPEndPoint from a raw address byte array and keeps that array in NativeAddress.
    /// </summary>
    internal class NativeEndPoint : IPEndPoint
    {
        public readonly byte[] NativeAddress;

        /// <summary>
        /// The base is built with placeholder values, and Address and Port are overwritten below.
        /// </summary>
        public NativeEndPoint(byte[] address) : base(IPAddress.Any, 0)
        {

            // A private copy, so later changes to the caller's array do not alter NativeAddress.
            NativeAddress = new byte[address.Length];
            Buffer.BlockCopy(address, 0, NativeAddress, 0, address.Length);
            // The family is read little-endian from bytes 0-1, the port big-endian from bytes 2-3,
            // so bytes 0x1F, 0x90 give port 8080.
            var family = (short)(address[1] << 8 | address[0]);
            Port = address[2] << 8 | address[3];
            // For the family value checked per platform (10 under UnixMode, 23 otherwise), bytes
            // 8-23 form a 16-byte address and bytes 24-27 a little-endian scope id, so the array
            // needs at least 28 bytes.
            if ((SharedMemNative.UnixMode && family == 10) || (!SharedMemNative.UnixMode && family == 23))
            {
                uint scopeId = (uint)(address[27] << 24 | address[26] << 16 | address[25] << 8 | address[24]);
                var addressBytes = new byte[16];
                Buffer.BlockCopy(address, 8, addressBytes, 0, 16);
                Address = new IPAddress(addressBytes, scopeId);
                return;
            }
            // Bytes 4-7 are assembled little-endian through uint, so a high byte above 0x7F cannot
            // make the long negative; IPAddress(long) takes the low byte as the first octet, so
            // 192,168,0,1 become 192.168.0.1.
            long newAddress = (uint)(address[4] | address[5] << 8 | address[6] << 16 | address[7] << 24);
            Address = new IPAddress(newAddress);
        }
    }


    /// <summary>
    /// An instance works in one direction, chosen by calling Sender or Receiver, and its queue is
    /// shared between the worker thread and the caller.
    /// </summary>
    public class SharedMemLink
    {
        /// <summary>
        /// SendAsync and HasNewData call Set on it, and the worker threads call Wait(1) on it
        /// instead of Thread.Sleep when lowLatency is on.
        /// </summary>
        private readonly TPWait tpWait = new TPWait();

        private const int bufSize = 8192;
        /// <summary>
        /// Only the receive thread enforces this: once the count passes 8 it drops the oldest
        /// packet, so a slow consumer sees the newest data.
        /// </summary>
        private const int maxQueueSize = 8; //Max limit of packets in list
        private readonly ConcurrentQueue<byte[]> queue =
                new ConcurrentQueue<byte[]>();
        private Thread thread;
        private volatile bool threadsRunning;
        bool send;
        /// <summary>
        /// Starts true, so isConnected reports false until the first successful read or write.
        /// </summary>
        bool connectionLost = true;
        IntPtr dataPtr = IntPtr.Zero;


        IntPtr sharedMemInstance = IntPtr.Zero;

        /// <summary>
        /// Empty until the first StageNextData, so the packet methods hit their size check and log
        /// instead of copying.
        /// </summary>
        byte[] stagedData = new byte[0];

        /// <summary>
        /// Incremented with Interlocked by the worker thread and read-and-reset by the GetPackages
        /// methods.
        /// </summary>
        private int packagesReceived;
        private int packagesSent;
        private bool lowLatency;

        public SharedMemLink()
        {
            // Native scratch buffer for PtrToStructure in the staging methods. It is bufSize bytes,
            // as large as a received packet, and the finalizer frees it.
            dataPtr = Marshal.AllocHGlobal(bufSize);
        }

        /// <summary>
        /// Disconnect only stops the thread; the scratch buffer and the shared-memory instance are
        /// released here when the object is collected.
        /// </summary>
        ~SharedMemLink()
        {
            StopThread();
            Marshal.FreeHGlobal(dataPtr);
            if (sharedMemInstance != IntPtr.Zero)
            {
                SharedMemNative.SimITLMemDestroy(sharedMemInstance);
                sharedMemInstance = IntPtr.Zero;
            }
        }

        /// <summary>
        /// send must be set before StartThread, which picks the thread body from it; if creation
        /// returns a null handle, no thread is started.
        /// </summary>
        public bool Sender(string identifier, int size)
        {
            send = true;


            sharedMemInstance = SharedMemNative.SimITLMemCreate(size, identifier);

            if (sharedMemInstance == IntPtr.Zero)
            {
                return false;
            }



            StartThread();
            return true;
        }

        /// <summary>
        /// Same sequence as Sender with send false, so StartThread runs ReceiveThread.
        /// </summary>
        public bool Receiver(string identifier, int size)
        {
            send = false;

            sharedMemInstance = SharedMemNative.SimITLMemCreate(size, identifier);

            if (sharedMemInstance == IntPtr.Zero)
            {
                return false;
            }

            StartThread();
            return true;
        }

        public void SetLowLatency(bool low)
        {
            lowLatency = low;
        }

        /// <summary>
        /// threadsRunning is set before Start so the new thread's loop condition is already true
        /// when it begins.
        /// </summary>
        private void StartThread()
        {
            threadsRunning = true;
            if (send)
            {
                thread = new Thread(SendThread);
            }
            else
            {
                thread = new Thread(ReceiveThread);
            }
            thread.Start();
        }

        /// <summary>
        /// Clears the flag, waits up to one second for the loop to notice, then aborts the thread;
        /// when no thread is running, a second call does nothing.
        /// </summary>
        private void StopThread()
        {
            try
            {


                if (thread != null && threadsRunning)
                {

                    threadsRunning = false;
                    if (!thread.Join(1000))
                    {
                        thread.Abort();

                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError(ex);
            }
        }

        public bool isConnected()
        {
            return !connectionLost;
        }

        public void Disconnect()
        {
            StopThread();
        }


        /// <summary>
        /// The inner loop drains every pending packet before pausing, so a burst is queued in one
        /// pass rather than one packet per millisecond.
        /// </summary>
        private void ReceiveThread()
        {
            byte[] buffer = new byte[bufSize];
            bool read_loop = false;
            while (threadsRunning)
            {
                try
                {
                    read_loop = true;
                    while (read_loop)
                    {

                        int recv = SharedMemNative.SimITLMemRead(sharedMemInstance, buffer, bufSize);
                        if (recv > 0)
                        {
                            // Each packet is allocated at the full bufSize, not recv, so every
                            // staged packet is 8192 bytes long with zeros after the received data.
                            byte[] packet = new byte[bufSize];

                            Array.Copy(buffer, 0, packet, 0, recv);
                            queue.Enqueue(packet);
                            Interlocked.Increment(ref packagesReceived);
                            connectionLost = false;

                            //Lower capacity of queue
                            if (queue.Count > maxQueueSize)
                            {
                                queue.TryDequeue(out _);
                            }
                        }
                        else
                        {
                            read_loop = false;
                        }
                    }
                    // A 1 ms pause between drains keeps the loop from spinning while the region is
                    // empty.
                    if (lowLatency)
                    {
                        tpWait.Wait(1);
                    }
                    else
                    {
                        Thread.Sleep(1);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception marks the link lost and backs off 16 ms before the loop
                    // retries.
                    Debug.Log(ex);
                    connectionLost = true;
                    Thread.Sleep(16);
                }
            }
        }

        /// <summary>
        /// Drains the queue in order, rechecking threadsRunning per packet so a long queue does not
        /// delay StopThread.
        /// </summary>
        private void SendThread()
        {
            byte[] packet;
            while (threadsRunning)
            {
                try
                {

                    while (queue.Count > 0 && threadsRunning)
                    {
                        queue.TryDequeue(out packet);
                        // A short write marks the link lost and the packet is dropped, not
                        // retried.
                        if (SharedMemNative.SimITLMemWrite(sharedMemInstance, packet, packet.Length) < packet.Length)
                        {
                            connectionLost = true;
                        }
                        else
                        {
                            Interlocked.Increment(ref packagesSent);
                            connectionLost = false;
                        }
                    }
                    if (lowLatency)
                    {
                        tpWait.Wait(1);
                    }
                    else
                    {
                        Thread.Sleep(1);
                    }
                }
                catch (Exception ex)
                {
                    Debug.Log(ex);
                    connectionLost = true;
                    Thread.Sleep(16);
                }
            }
        }

        /// <summary>
        /// The array itself is queued, not copied, so changing it before the send thread writes it
        /// changes what is sent.
        /// </summary>
        public bool SendAsync(byte[] data)
        {
            try
            {
                queue.Enqueue(data);
                tpWait.Set();
            }
            catch (Exception ex)
            {
                Debug.Log(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Marshals obj to its unmanaged layout and queues those bytes; the receiver decodes them
        /// with the same type through GetPacketFromStagedData or FillPacketFromStagedData.
        /// </summary>
        public bool SendAsync(object obj)
        {
            // SizeOf sits outside the try, so a type without a marshalable layout throws to the
            // caller instead of returning false.
            int size = Marshal.SizeOf(obj);
            byte[] byteStream = new byte[size];

            IntPtr ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.AllocHGlobal(size);
                Marshal.StructureToPtr(obj, ptr, true);
                Marshal.Copy(ptr, byteStream, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }

            return SendAsync(byteStream);

        }


        /// <summary>
        /// Also signals tpWait, which can wake a worker waiting in low-latency mode.
        /// </summary>
        public bool HasNewData()
        {
            tpWait.Set();
            return queue.Count > 0;
        }

        /// <summary>
        /// Replaces stagedData with the oldest queued packet; the Fill and Get methods then read
        /// that packet until the next successful call.
        /// </summary>
        public bool StageNextData()
        {
            if (HasNewData())
            {
                return queue.TryDequeue(out stagedData);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// With receivedObjSize -1 the size is SizeOf(T): for a 12-byte struct, 12 bytes from
        /// offset go into dataPtr and PtrToStructure builds packet; if the check fails, packet is
        /// left unchanged.
        /// </summary>
        public void FillPacketFromStagedData<T>(ref T packet, int receivedObjSize = -1, int offset = 0)
            where T : new()
        {
            int copy_size = receivedObjSize;
            if (receivedObjSize == -1)
            {
                copy_size = Marshal.SizeOf<T>(packet);
            }

            if (copy_size >= stagedData.Length)
            {
                Debug.Log("Obj size(" + copy_size.ToString() +
                          ") is greater than Buffer size(" + stagedData.Length.ToString() + ")");
                return;
            }

            // The check above keeps copy_size below the staged length, and received packets are
            // bufSize long, so the copy fits the bufSize scratch buffer.
            Marshal.Copy(stagedData, offset, dataPtr, copy_size);
            packet = Marshal.PtrToStructure<T>(dataPtr);
        }

        /// <summary>
        /// With length -1 the whole staged packet is copied, which for a received packet means the
        /// array must hold 8192 bytes; otherwise it logs and leaves the array unchanged.
        /// </summary>
        public void FillByteArrayFromStagedData(ref byte[] array, int length = -1, int offset = 0)
        {
            int copy_size = length;
            if (length == -1)
            {
                copy_size = stagedData.Length;
            }

            if (array.Length < copy_size)
            {
                Debug.Log("destination array size(" + array.Length.ToString() +
                          ") is less than copy size(" + copy_size.ToString() + ")");
                return;
            }

            Array.Copy(stagedData, offset, array, 0, copy_size);
        }

        /// <summary>
        /// Same decoding as FillPacketFromStagedData, but it returns a fresh new T() when the size
        /// check fails.
        /// </summary>
        public T GetPacketFromStagedData<T>(int receivedObjSize = -1, int offset = 0)
                    where T : new()
        {
            T packet = new T();
            int copy_size = receivedObjSize;
            if (receivedObjSize == -1)
            {
                copy_size = Marshal.SizeOf<T>(packet);
            }

            if (copy_size >= stagedData.Length)
            {
                Debug.Log("Obj size(" + copy_size.ToString() +
                          ") is greater than Buffer size(" + stagedData.Length.ToString() + ")");
                return packet;
            }

            Marshal.Copy(stagedData, offset, dataPtr, copy_size);
            packet = Marshal.PtrToStructure<T>(dataPtr);

            return packet;
        }

        /// <summary>
        /// Returns the count since the previous call and resets it to zero, so polling at a fixed
        /// interval gives a packet rate.
        /// </summary>
        public int GetPackagesReceived()
        {
            return Interlocked.Exchange(ref packagesReceived, 0);
        }

        public int GetPackagesSent()
        {
            return Interlocked.Exchange(ref packagesSent, 0);
        }


    }
}
