/*
 * Measures rough disk write throughput and reads per-core CPU cache sizes. TestHddSpeed times
 * writing a fixed amount of data through a FileStream into a temporary file. GetPerCoreCacheSizes
 * walks the logical processor records that the nested Processor class fetches once from kernel32's
 * GetLogicalProcessorInformation and keeps in a static field. The nested structs mirror the native
 * record layout, so Marshal.PtrToStructure can step through the returned buffer one record at a
 * time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace PridaNor.Helpers
{
    public class ComputerStats
    {
        public static int TestHddSpeed()
        {
            // A 10 KiB block that the loop below writes 10,240 times, so each run writes 100 MiB
            // (104,857,600 bytes).
            byte[] writeData = new byte[10 * 1024];

            // GetTempFileName creates an empty file with a unique name. FileMode.Create below
            // truncates and reuses that file, and File.Delete removes it once timing is done.
            string tempFile = Path.GetTempFileName();

            int speedInKB = 0;

            using (FileStream writer = new FileStream(tempFile, FileMode.Create))
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();

                for (int i = 0; i < 10 * 1024; i++)
                {
                    writer.Write(writeData, 0, writeData.Length);
                }

                // Flush runs before the stopwatch stops, so bytes still held in the FileStream
                // buffer are counted in the elapsed time.
                writer.Flush();
                sw.Stop();

                // The integer part evaluates left to right: 10240 / 1024 * 10 * 1024 = 102,400 KiB
                // written. That is then divided by the elapsed seconds, so 0.8 s gives 128,000.
                speedInKB = (int)(writeData.Length / 1024 * 10 * 1024 / sw.Elapsed.TotalSeconds);
            }

            File.Delete(tempFile);

            // Dividing by 1000 turns the KiB-per-second figure into roughly megabytes per second,
            // so 128,000 returns 128.
            return speedInKB / 1000;
        }
        public static void UpdateCpuUsage()
        {
        }
        /// <summary>
        /// Each output is the summed size in bytes of the caches at that level that serve logical
        /// processor 0. Separate instruction and data L1 caches are added together, so 32 KiB + 32
        /// KiB gives L1 = 65,536. Levels other than 1 to 3 are ignored, and all three outputs stay
        /// 0 when no cache record matches.
        /// </summary>
        public static void GetPerCoreCacheSizes(out long L1, out long L2, out long L3)
        {
            L1 = 0;
            L2 = 0;
            L3 = 0;
            foreach (Processor.SYSTEM_LOGICAL_PROCESSOR_INFORMATION item in Processor.LogicalProcessorInformation)
            {
                // Bit 0 of ProcessorMask stands for logical processor 0, so only caches that
                // include that processor are counted, giving one core's view instead of a
                // machine-wide total.
                if (item.Relationship == Processor.LOGICAL_PROCESSOR_RELATIONSHIP.RelationCache && ((ulong)item.ProcessorMask & 1uL) != 0L)
                {
                    Processor.CACHE_DESCRIPTOR cache = item.ProcessorInformation.Cache;
                    switch (cache.Level)
                    {
                        case 1:
                            L1 += cache.Size;
                            break;
                        case 2:
                            L2 += cache.Size;
                            break;
                        case 3:
                            L3 += cache.Size;
                            break;
                    }
                }
            }
        }
        private class Processor
        {
            /// <summary>
            /// Field order and widths follow the native CACHE_DESCRIPTOR, so the Cache view of the
            /// union reads Level, Size and Type at the offsets Windows writes them.
            /// </summary>
            public struct CACHE_DESCRIPTOR
            {
                public byte Level;

                public byte Associativity;

                public ushort LineSize;

                public uint Size;

                public PROCESSOR_CACHE_TYPE Type;
            }

#pragma warning disable CS0169 // The field 'ComputerStats.Processor.SYSTEM_LOGICAL_PROCESSOR_INFORMATION_UNION.Reserved1' is never used
#pragma warning disable CS0169 // The field 'ComputerStats.Processor.SYSTEM_LOGICAL_PROCESSOR_INFORMATION_UNION.Reserved2' is never used
            [StructLayout(LayoutKind.Sequential, Pack = 4)]
            private struct GROUP_AFFINITY
            {
                public UIntPtr Mask;

                [MarshalAs(UnmanagedType.U2)]
                public ushort Group;

                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3, ArraySubType = UnmanagedType.U2)]
                public ushort[] Reserved;
            }

            /// <summary>
            /// The numeric values must match the native enumeration, because Relationship is read
            /// straight from the buffer. GetPerCoreCacheSizes only looks for RelationCache (2).
            /// </summary>
            public enum LOGICAL_PROCESSOR_RELATIONSHIP
            {
                RelationProcessorCore = 0,
                RelationNumaNode,
                RelationCache,
                RelationProcessorPackage,
                RelationGroup,
                RelationAll = 65535
            }

            public struct NUMANODE
            {
                public uint NodeNumber;
            }

            public struct PROCESSORCORE
            {
                public byte Flags;
            }

            public enum PROCESSOR_CACHE_TYPE
            {
                CacheUnified = 0,
                CacheInstruction,
                CacheData,
                CacheTrace
            }

            /// <summary>
            /// One native record: the mask of logical processors it describes, the kind of record,
            /// and a union whose meaning depends on Relationship.
            /// </summary>
            public struct SYSTEM_LOGICAL_PROCESSOR_INFORMATION
            {
                public UIntPtr ProcessorMask;

                public LOGICAL_PROCESSOR_RELATIONSHIP Relationship;

                public SYSTEM_LOGICAL_PROCESSOR_INFORMATION_UNION ProcessorInformation;
            }

            /// <summary>
            /// All views share offset 0. The two Reserved ulongs at offsets 0 and 8 make the union
            /// 16 bytes wide, which keeps Marshal.SizeOf of the outer struct equal to the native
            /// record stride used when stepping through the buffer.
            /// </summary>
            [StructLayout(LayoutKind.Explicit)]
            public struct SYSTEM_LOGICAL_PROCESSOR_INFORMATION_UNION
            {
                [FieldOffset(0)]
                public PROCESSORCORE ProcessorCore;

                [FieldOffset(0)]
                public NUMANODE NumaNode;

                [FieldOffset(0)]
                public CACHE_DESCRIPTOR Cache;

                [FieldOffset(0)]
                private ulong Reserved1;

                [FieldOffset(8)]
                private ulong Reserved2;
            }

            [DllImport("kernel32.dll")]

            public static extern int GetCurrentThreadId();
            [DllImport("kernel32", SetLastError = true)]
            private static extern bool SetThreadGroupAffinity(IntPtr hThread, ref GROUP_AFFINITY GroupAffinity, ref GROUP_AFFINITY PreviousGroupAffinity);


            /// <summary>
            /// Called twice by LogicalProcessorInformation: first with a null buffer to learn the
            /// needed size, then with a buffer of that size.
            /// </summary>
            [DllImport("kernel32.dll", SetLastError = true)]

            public static extern bool GetLogicalProcessorInformation(IntPtr Buffer, ref uint ReturnLength);

            private const int ERROR_INSUFFICIENT_BUFFER = 122;

            /// <summary>
            /// Holds the parsed records after the first successful read. The getter then returns
            /// this same array to every caller.
            /// </summary>
            private static SYSTEM_LOGICAL_PROCESSOR_INFORMATION[] _logicalProcessorInformation;

            public static SYSTEM_LOGICAL_PROCESSOR_INFORMATION[] LogicalProcessorInformation
            {
                get
                {
                    if (_logicalProcessorInformation != null)
                    {
                        return _logicalProcessorInformation;
                    }

                    uint ReturnLength = 0u;
                    // With a null buffer and a length of zero, the call fails and writes the
                    // required byte count into ReturnLength. Error 122 confirms that case; any
                    // other error falls through to return null.
                    GetLogicalProcessorInformation(IntPtr.Zero, ref ReturnLength);
                    if (Marshal.GetLastWin32Error() == ERROR_INSUFFICIENT_BUFFER)
                    {
                        IntPtr buffer = Marshal.AllocHGlobal((int)ReturnLength);
                        try
                        {
                            if (GetLogicalProcessorInformation(buffer, ref ReturnLength))
                            {
                                int structSize = Marshal.SizeOf(typeof(SYSTEM_LOGICAL_PROCESSOR_INFORMATION));
                                // The record count comes from the bytes actually returned. For
                                // example, 1,536 bytes with a 32-byte record in a 64-bit process
                                // yields 48 records.
                                int count = (int)ReturnLength / structSize;
                                _logicalProcessorInformation = new SYSTEM_LOGICAL_PROCESSOR_INFORMATION[count];
                                IntPtr ptr = buffer;
                                for (int i = 0; i < count; i++)
                                {
                                    _logicalProcessorInformation[i] = (SYSTEM_LOGICAL_PROCESSOR_INFORMATION)Marshal.PtrToStructure(ptr, typeof(SYSTEM_LOGICAL_PROCESSOR_INFORMATION));
                                    ptr += structSize;
                                }

                                return _logicalProcessorInformation;
                            }
                        }
                        finally
                        {
                            // The unmanaged buffer is freed on every path, including when the
                            // second call fails. The managed array already holds its own copies of
                            // the records.
                            Marshal.FreeHGlobal(buffer);
                        }
                    }

                    // A null result is not stored, so the next access tries the native calls
                    // again.
                    return null;
                }
            }
#pragma warning restore CS0169 // The field 'ComputerStats.Processor.SYSTEM_LOGICAL_PROCESSOR_INFORMATION_UNION.Reserved1' is never used
#pragma warning restore CS0169 // The field 'ComputerStats.Processor.SYSTEM_LOGICAL_PROCESSOR_INFORMATION_UNION.Reserved2' is never used
        }
    }
}
