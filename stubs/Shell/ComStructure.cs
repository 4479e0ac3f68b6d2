// Not a Visual Studio type: what Mono's marshaller lacks, for the stand-ins. Interop structures that
// Visual Studio hands between its parts by pointer (VsDebugTargetInfo, VSCOMPONENTSELECTORDATA)
// hold BSTR strings, and Mono cannot convert a structure's BSTR fields (MarshalDirectiveException:
// "marshaling conversion 3 not implemented"). These write and read such a structure field by field
// at the offsets of its layout (Marshal.OffsetOf), strings as BSTRs. TakeObject is the stand-ins'
// one way to take the object behind an IUnknown pointer handed to them.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.VisualStudio.Shell
{
    public static class ComStructure
    {
        /// <summary>The object behind an IUnknown pointer that the caller owns (null for a null
        /// pointer); the pointer is released.</summary>
        public static object TakeObject(IntPtr Unknown)
        {
            if (Unknown == IntPtr.Zero)
                return null;
            try
            {
                return Marshal.GetObjectForIUnknown(Unknown);
            }
            finally
            {
                Marshal.Release(Unknown);
            }
        }

        /// <summary>Writes the structure at Target, which holds Marshal.SizeOf of its type.</summary>
        public static void Write(object Structure, IntPtr Target)
        {
            foreach (var Field in Structure.GetType().GetFields())
            {
                IntPtr At = Target + (int)Marshal.OffsetOf(Structure.GetType(), Field.Name);
                object Value = Field.GetValue(Structure);
                if (Field.FieldType == typeof(string))
                    Marshal.WriteIntPtr(At, Value == null ? IntPtr.Zero : Marshal.StringToBSTR((string)Value));
                else if (Field.FieldType == typeof(IntPtr))
                    Marshal.WriteIntPtr(At, (IntPtr)Value);
                else if (Field.FieldType == typeof(Guid))
                    Marshal.StructureToPtr(Value, At, false);
                else if (Field.FieldType == typeof(ushort))
                    Marshal.WriteInt16(At, unchecked((short)(ushort)Value));
                else
                    Marshal.WriteInt32(At, Value is uint ? unchecked((int)(uint)Value) : Convert.ToInt32(Value));
            }
        }

        public static T Read<T>(IntPtr Source) where T : struct
        {
            object Structure = new T();
            foreach (var Field in typeof(T).GetFields())
            {
                IntPtr At = Source + (int)Marshal.OffsetOf(typeof(T), Field.Name);
                if (Field.FieldType == typeof(string))
                    Field.SetValue(Structure, Marshal.ReadIntPtr(At) == IntPtr.Zero ? null : Marshal.PtrToStringBSTR(Marshal.ReadIntPtr(At)));
                else if (Field.FieldType == typeof(IntPtr))
                    Field.SetValue(Structure, Marshal.ReadIntPtr(At));
                else if (Field.FieldType == typeof(Guid))
                    Field.SetValue(Structure, Marshal.PtrToStructure(At, typeof(Guid)));
                else if (Field.FieldType == typeof(ushort))
                    Field.SetValue(Structure, unchecked((ushort)Marshal.ReadInt16(At)));
                else if (Field.FieldType.IsEnum)
                    Field.SetValue(Structure, Enum.ToObject(Field.FieldType, Marshal.ReadInt32(At)));
                else
                    Field.SetValue(Structure, Field.FieldType == typeof(uint) ? (object)unchecked((uint)Marshal.ReadInt32(At)) : Marshal.ReadInt32(At));
            }
            return (T)Structure;
        }

        /// <summary>Frees the BSTRs that Write made for the structure at Target.</summary>
        public static void Free<T>(IntPtr Target)
        {
            foreach (var Field in typeof(T).GetFields())
                if (Field.FieldType == typeof(string))
                    Marshal.FreeBSTR(Marshal.ReadIntPtr(Target + (int)Marshal.OffsetOf(typeof(T), Field.Name)));
        }
    }
}
