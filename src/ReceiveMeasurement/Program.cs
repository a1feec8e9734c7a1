/*
 * Connects to one sensor by IP address, receives a single batch of data from it and prints the
 * stamp and measurement values it contains. The IP comes from the first command-line argument if
 * there is one, and otherwise from Constants.SENSOR_IP. Main runs a fixed sequence of native
 * calls: construct the SDK and a system, parse the address, find and connect the sensor, enable
 * and start data, receive once, then stop and destroy. Each native call returns a kStatus code,
 * and any code other than kOK ends the program with that code as its exit value. The three structs
 * at the end mirror native records so that native memory can be copied into managed values.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;

namespace ReceiveMeasurement
{
    /// <summary>
    /// Holds the P/Invoke declarations for the sensor SDK and the kApi library, the enums that give
    /// meaning to their integer results, and the Main sequence that uses them.
    /// </summary>
    internal class ReceiveMeasurement
    {
        // Used for receiving the data
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern int GoSdk_Construct(ref IntPtr assembly);
        /// <summary>
        /// Passing IntPtr.Zero as the allocator is what the call in Main does, as the comment there
        /// notes.
        /// </summary>
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern int GoSystem_Construct(ref IntPtr system, IntPtr allocator);
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern int GoSystem_FindSensorById(IntPtr system, UInt32 id, ref IntPtr sensor);
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern int GoSystem_FindSensorByIpAddress(IntPtr system, IntPtr addr, ref IntPtr sensor);
        /// <summary>
        /// A C# bool parameter with no MarshalAs attribute is marshalled as a 4-byte Win32 BOOL, so
        /// true is sent as 1.
        /// </summary>
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern int GoSystem_EnableData(IntPtr system, bool enable);
        /// <summary>
        /// The data handle is written through the ref parameter only when this returns kOK; Main
        /// reads it only on that path.
        /// </summary>
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern int GoSystem_ReceiveData(IntPtr system, ref IntPtr data, UInt64 timeout);
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern int GoSensor_Connect(IntPtr sensor);
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern int GoSystem_Start(IntPtr system);
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern int GoSystem_Stop(IntPtr system);
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr GoSensor_Setup(IntPtr sensor);
        /// <summary>
        /// Returns a count rather than a status, so callers loop on it directly instead of checking
        /// it against kOK.
        /// </summary>
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern UInt32 GoDataSet_Count(IntPtr dataset);
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr GoDataSet_At(IntPtr dataset, UInt32 index);
        /// <summary>
        /// Returns the number of stamp records in one stamp message, and GoStampMsg_At indexes from
        /// 0 up to that count minus one.
        /// </summary>
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern UInt32 GoStampMsg_Count(IntPtr msg);
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr GoStampMsg_At(IntPtr msg, UInt32 index);
        // Used for position measurements
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr GoSensor_Tools(IntPtr sensor);
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr GoProfilePosition_ZMeasurement(IntPtr tool);
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern int GoMeasurement_Enable(IntPtr measurement, bool enable);
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern int GoMeasurement_SetId(IntPtr measurement, uint id);
        // Used for feature measurements
        enum GoRole
        {
            /// <summary>
            /// The members take their default ordinals, so GO_ROLE_MAIN is passed as 0 and
            /// GO_ROLE_BUDDY as 1; reordering them changes what the native side receives.
            /// </summary>
            GO_ROLE_MAIN,
            GO_ROLE_BUDDY,
        }
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr GoProfilePosition_Feature(IntPtr tool);
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern int GoProfileFeature_SetType(IntPtr feature, int featuretype);
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr GoProfileFeature_Region(IntPtr feature);
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern int GoProfileRegion_SetX(IntPtr region, double x);
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern int GoProfileRegion_SetZ(IntPtr region, double z);
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern int GoProfileRegion_SetHeight(IntPtr region, double height);
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern int GoProfileRegion_SetWidth(IntPtr region, double width);
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern double GoSetup_TransformedDataRegionX(IntPtr setup, GoRole role);
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern double GoSetup_TransformedDataRegionZ(IntPtr setup, GoRole role);
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern double GoSetup_TransformedDataRegionHeight(IntPtr setup, GoRole role);
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern double GoSetup_TransformedDataRegionWidth(IntPtr setup, GoRole role);
        // Used for Ethernet measurements
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr GoSensor_Output(IntPtr sensor);
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr GoOutput_Ethernet(IntPtr output);
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern int GoEthernet_ClearAllSources(IntPtr ethernet);
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern int GoEthernet_AddSource(IntPtr ethernet, int GoOutputSource, uint sourceId);
        // Used to obtain Measurement Data
        enum GoDataMessageTypes
        {
            /// <summary>
            /// The native return value is cast straight to this enum, so member order fixes each
            /// value. Counting up from STAMP = 0 gives MEASUREMENT = 10, and inserting or moving a
            /// member would shift every value after it.
            /// </summary>
            GO_DATA_MESSAGE_TYPE_UNKNOWN = -1,
            GO_DATA_MESSAGE_TYPE_STAMP,
            GO_DATA_MESSAGE_TYPE_HEALTH,
            GO_DATA_MESSAGE_TYPE_VIDEO,
            GO_DATA_MESSAGE_TYPE_RANGE,
            GO_DATA_MESSAGE_TYPE_RANGE_INTENSITY,
            GO_DATA_MESSAGE_TYPE_PROFILE,
            GO_DATA_MESSAGE_TYPE_PROFILE_INTENSITY,
            GO_DATA_MESSAGE_TYPE_RESAMPLED_PROFILE,
            GO_DATA_MESSAGE_TYPE_SURFACE,
            GO_DATA_MESSAGE_TYPE_SURFACE_INTENSITY,
            GO_DATA_MESSAGE_TYPE_MEASUREMENT,
            GO_DATA_MESSAGE_TYPE_ALIGNMENT,
            GO_DATA_MESSAGE_TYPE_EXPOSURE_CAL,
        }
        /// <summary>
        /// The result feeds the switch in Main, and any value that matches no case there is
        /// ignored.
        /// </summary>
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern GoDataMessageTypes GoDataMsg_Type(IntPtr msg);
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern uint GoSetup_XSpacingCount(IntPtr setup, GoRole role);
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern uint GoMeasurementMsg_Count(IntPtr msg);
        /// <summary>
        /// Takes the message, not an index, so it yields one ID for the whole batch.
        /// </summary>
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern ushort GoMeasurementMsg_Id(IntPtr msg);
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr GoMeasurementMsg_At(IntPtr msg, UInt32 index);

        // Used to destroy the create dynamic kObjects later
        [DllImport(Constants.GODLLPATH, CallingConvention = CallingConvention.StdCall)]
        static extern int GoDestroy(IntPtr obj);
        /// <summary>
        /// The string is marshalled as a null-terminated ANSI buffer. The native side writes the
        /// parsed address into the memory at addrPtr, which must be at least as large as the
        /// address struct.
        /// </summary>
        [DllImport(Constants.KAPIDLLPATH, CharSet = CharSet.Ansi)]
        static extern int kIpAddress_Parse(IntPtr addrPtr, [MarshalAs(UnmanagedType.LPStr)] string text);
        // Constants are defined in a separate file (Constants.cs)
        
        // Return Status Value.
        enum kStatus : int
        {
            /// <summary>
            /// Every check in Main compares against kOK (1). kERROR (0) and each negative code are
            /// therefore all treated as failure, and the failing value is returned as the exit
            /// code.
            /// </summary>
            kERROR_STATE = -1000,
            kERROR_NOT_FOUND = -999,
            kERROR_COMMAND = -998,
            kERROR_PARAMETER = -997,
            kERROR_UNIMPLEMENTED = -996,
            kERROR_HANDLE = -995,
            kERROR_MEMORY = -994,
            kERROR_TIMEOUT = -993,
            kERROR_INCOMPLETE = -992,
            kERROR_STREAM = -991,
            kERROR_CLOSED = -990,
            kERROR_VERSION = -989,
            kERROR_ABORT = -988,
            kERROR_ALREADY_EXISTS = -987,
            kERROR_NETWORK = -986,
            kERROR_HEAP = -985,
            kERROR_FORMAT = -984,
            kERROR_READ_ONLY = -983,
            kERROR_WRITE_ONLY = -982,
            kERROR_BUSY = -981,
            kERROR_CONFLICT = -980,
            kERROR_OS = -979,
            kERROR_DEVICE = -978,
            kERROR_FULL = -977,
            kERROR_IN_PROGRESS = -976,
            kERROR = 0,
            kOK = 1,
        }
        
        /// <summary>
        /// Returns the failing kStatus as an int on the first error, and kOK after a full run.
        /// Steps must keep this order: the sensor handle only exists after a system is built, and
        /// data can only be received after the sensor is connected and the system is started.
        /// </summary>
        static int Main(string[] args)
        {
            kStatus status;
            // declare kObjects
            IntPtr kApi = IntPtr.Zero;
            IntPtr system = IntPtr.Zero;
            IntPtr sensor = IntPtr.Zero;
            IntPtr data = IntPtr.Zero;
            IntPtr msg = IntPtr.Zero;
            IntPtr pStamp = IntPtr.Zero;
            GoStamp gostamp;

            // declare structure
            address addr;
            // The managed struct is used only for its size and initial contents; the parsed
            // address is never copied back from native memory into it.
            addr = new address();
            // Construct the kAPI Library
            status = (kStatus)GoSdk_Construct(ref kApi);
            if (status != kStatus.kOK)
            {
                Console.WriteLine("GoSdk_Construct Error:{0}", (int)status);
                return (int)status;
            }
            // Construct the GoSystem using Null kObject
            status = (kStatus)GoSystem_Construct(ref system, IntPtr.Zero);
            if (status != kStatus.kOK)
            {
                Console.WriteLine("GoSystem_Construct Error:{0}", (int)status);
                return (int)status;
            }
            // The buffer size comes from Marshal.SizeOf(addr). A 4-byte int followed by a 16-byte
            // inline array gives 20 bytes.
            IntPtr pIPaddress;
            // Parse an IP into an address
            // Convert structure to IntPtr
            pIPaddress = Marshal.AllocHGlobal(Marshal.SizeOf(addr));
            // Copies the empty struct into the unmanaged buffer so the native parser starts from
            // initialized memory.
            Marshal.StructureToPtr(addr, pIPaddress, false);
            // Parse the IP into the structure pointer.
            status = (kStatus)kIpAddress_Parse(pIPaddress, args.Length > 0 ? args[0] : Constants.SENSOR_IP);
            // Only the first argument is read, and any further arguments are ignored.
            if (status != kStatus.kOK)
            {
                Console.WriteLine("kIpAddress_Parse Error:{0}", (int)status);
                return (int)status;
            }
            // Obtain the sensor by its IP address
            status = (kStatus)GoSystem_FindSensorByIpAddress(system, pIPaddress, ref sensor);
            // The address buffer is needed only for the lookup call, so it is freed right after
            // it, before the lookup's status is checked.
            Marshal.FreeHGlobal(pIPaddress);
            if (status != kStatus.kOK)
            {
                Console.WriteLine("GoSystem_FindSensorByIpAddress Error:{0}", (int)status);
                return (int)status;
            }
            // Connect to the sensor
            status = (kStatus)GoSensor_Connect(sensor);
            // Connecting is a separate step after the lookup; finding the sensor does not open a
            // connection on its own.
            if (status != kStatus.kOK)
            {
                Console.WriteLine("GoSensor_Connect Error:{0}", (int)status);
                return (int)status;
            }
            // Enable the data channel
            status = (kStatus)GoSystem_EnableData(system, true);
            if (status != kStatus.kOK)
            {
                Console.WriteLine("GoSystem_EnableData Error:{0}", (int)status);
                return (int)status;
            }
            // Start data transmission
            status = (kStatus)GoSystem_Start(system);
            if (status != kStatus.kOK)
            {
                Console.WriteLine(" GoSystem_Start Error:{0}", (int)status);
                return (int)status;
            }
            // Receive the latest data - "TIMEOUT" value is set to 2 seconds in the last argument
            status = (kStatus)GoSystem_ReceiveData(system, ref data, 2000000);
            // Only one receive is made. If no data arrives within the timeout, the program ends
            // with the returned error instead of retrying.
            if (status == kStatus.kOK)
            {
                // GoDataSet_Count is called again on every pass of the loop; it returns the number
                // of messages in the received set.
                for (UInt32 index = 0; index < GoDataSet_Count(data); ++index)
                {
                    msg = GoDataSet_At(data, index);
                    // Only stamp and measurement messages are printed. Every other type, including
                    // UNKNOWN (-1), falls through the switch without output.
                    switch (GoDataMsg_Type(msg))
                    {
                        case GoDataMessageTypes.GO_DATA_MESSAGE_TYPE_STAMP:
                            // One stamp message can hold several stamp records, and each is copied
                            // and printed in turn.
                            for (UInt32 i = 0; i < GoStampMsg_Count(msg); ++i)
                            {
                                pStamp = GoStampMsg_At(msg, i);
                                // PtrToStructure copies native memory into a new managed GoStamp,
                                // so the field layout of GoStamp must match the native record
                                // exactly.
                                gostamp = (GoStamp)Marshal.PtrToStructure(pStamp, typeof(GoStamp));
                                Console.WriteLine("Frame Index = {0}", gostamp.frameIndex);
                                Console.WriteLine("Time Stamp = {0}", gostamp.timestamp);
                                Console.WriteLine("Encoder Value = {0}", gostamp.encoder);
                            }
                            break;
                        case GoDataMessageTypes.GO_DATA_MESSAGE_TYPE_MEASUREMENT:
                            IntPtr pMeasData;
                            GoMeasurementData measData;

                            // The batch count is printed once before the loop, which then calls
                            // GoMeasurementMsg_Count again on every pass.
                            Console.WriteLine("  Measurement Message batch count: {0}\n", GoMeasurementMsg_Count(msg));
                            for (UInt32 n = 0; n < GoMeasurementMsg_Count(msg); ++n)
                            {
                                pMeasData = GoMeasurementMsg_At(msg, n);
                                measData = (GoMeasurementData)Marshal.PtrToStructure(pMeasData, typeof(GoMeasurementData));
                                // The ID is taken from the message, so every value in the same
                                // batch prints the same ID.
                                Console.WriteLine("ID: {0}", GoMeasurementMsg_Id(msg));
                                Console.WriteLine("Value: {0}", measData.value);
                                Console.WriteLine("Decision: {0}", measData.decision);
                            }
                            break;
                    }
                }
            }
            else
            {
                Console.WriteLine("GoSystem_ReceiveData Error:{0}", (int)status);
                return (int)status;
            }
            // Stop the sensor
            status = (kStatus)GoSystem_Stop(system);
            // Stop is only reached after a successful receive, because a failed receive has
            // already returned.
            if (status != kStatus.kOK)
            {
                Console.Write("GoSystem_Stop Error:{0}", (int)status);
                return (int)status;
            }
            // Destroy all created kObjects
            GoDestroy(data);
            // The handles are destroyed in the reverse of their creation order: data first, then
            // system, then the SDK handle made by GoSdk_Construct.
            GoDestroy(system);
            GoDestroy(kApi);
            Console.WriteLine("\nPress ENTER to continue");
            // Console.Read returns one character at a time, and ConsoleKey.Enter is 13, a carriage
            // return. The loop keeps reading, with a 100 ms pause between reads, until that
            // character arrives.
            do
            {
                Thread.Sleep(100);
            } while (Console.Read() != (int)ConsoleKey.Enter);
            // A full run returns kOK rather than the usual zero.
            return (int)kStatus.kOK;
        }
    }

    // Used to store Measurement Data Values
    [StructLayout(LayoutKind.Sequential)]
    public struct GoMeasurementData
    {
        /// <summary>
        /// Field order and types must match the native measurement record, because Main fills this
        /// struct by copying native memory.
        /// </summary>
        public double value;
        /// <summary>
        /// A signed byte that receives the native decision value as is, and Main prints it
        /// unchanged.
        /// </summary>
        public sbyte decision;
    }
    [StructLayout(LayoutKind.Sequential)]
    public struct GoStamp
    {
        /// <summary>
        /// Five 8-byte fields give a 40-byte sequential layout. All of them must be present, in
        /// this order, for PtrToStructure to line the fields up with the native record.
        /// </summary>
        public UInt64 frameIndex;
        public UInt64 timestamp;
        public Int64 encoder;       // Encoder value reported on the first exposure of the frame.
        public Int64 encoderAtZ;    // Encoder value reported at Z axis.
        /// <summary>
        /// This field is never printed, but it is kept so the struct stays the same size as the
        /// native record.
        /// </summary>
        public UInt64 reserved;
    }
    // Define an IpAddress of size 16
    [StructLayout(LayoutKind.Sequential)]
    public struct address
    {
        /// <summary>
        /// Comes first so the 16-byte address array follows it at offset 4, which is how the native
        /// parser lays out the address it writes.
        /// </summary>
        public int version;
        // 16 bytes for IPv6, 4 bytes for IPv4
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] IPaddress;
    }
}
