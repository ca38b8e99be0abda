/*
 * Converts between a marshalable struct and its raw byte image, using a temporary unmanaged buffer
 * of Marshal.SizeOf bytes in each direction. The buffer is freed in a finally block even when
 * marshaling throws.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace LibZalrovo
{
    class KsStruct
    {
        //结构体转字节数组
        public static byte[] Bytes(object structure)
        {
            int size = Marshal.SizeOf(structure);

            // Prints the marshaled size to the console on every call.
            Console.WriteLine(size);
            //初始化结构体需要存储到内存的空间大小；
            IntPtr structPtr = Marshal.AllocHGlobal(size);//分配非托管内存
            try
            {
                //结构体转指针
                Marshal.StructureToPtr(structure, structPtr, false);
                //初始化转换后存储数据的字节数组
                byte[] bytes = new byte[size];
                //将结构体转为的指针从指定偏移量开始复制到字节数组中
                Marshal.Copy(structPtr, bytes, 0, size);
                return bytes;
            }
            finally
            {
                Marshal.FreeHGlobal(structPtr);
            }
        }
        //字节数组转结构体
        public static object Bytes(byte[] bytes, Type structType)
        {
            int size = Marshal.SizeOf(structType);
            IntPtr structPtr = Marshal.AllocHGlobal(size);
            try
            {
                // bytes must hold at least size elements, or Marshal.Copy throws; any bytes past
                // size are ignored.
                Marshal.Copy(bytes, 0, structPtr, size);
                return Marshal.PtrToStructure(structPtr, structType);
            }
            finally
            {
                //释放掉一个先前从进程的非托管内存分配的块();
                Marshal.FreeHGlobal(structPtr);
            }
        }
    }
}
