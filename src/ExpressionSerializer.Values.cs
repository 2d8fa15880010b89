/*
 * Wraps interpreter operands in Value objects that convert between numeric types, do float
 * arithmetic and comparisons, and read or write fields and array elements through reflection.
 * Comparisons return an Int32Value holding flag bits: 1 for equal or matching, 32 for less-than, 0
 * otherwise. Write-backs go through ReplaceObject, which each subclass shown here
 * overrides to replace what it holds, so a struct changed by reflection is stored again in its
 * wrapper. ArgumentBuffer keeps objects pinned until disposed, and BlockInfo orders blocks by
 * count and priority while collecting kind, index and offset records.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

public partial class ExpressionSerializer
{
    private abstract partial class Value
    {
        private int storedInt;

        protected Value()
        {
        }

        public abstract object GetObject();

        /// <summary>
        /// Holders that replace what they hold override ReplaceObject, so setting
        /// goes there unless a subclass overrides SetObject itself.
        /// </summary>
        public virtual void SetObject(object value)
        {
            ReplaceObject(value);
        }

        public virtual void ReplaceObject(object value)
        {
            throw new InvalidOperationException();
        }

        public virtual Value Clone()
        {
            return (Value)MemberwiseClone();
        }

        /// <summary>
        /// Reflection on a boxed struct changes the box, not the wrapper's value, so after the
        /// field is set the changed box is handed to ReplaceObject to be stored
        /// again; reference-type owners are changed in place and need no write-back.
        /// </summary>
        public virtual void SetFieldValue(FieldInfo field, object value)
        {
            object obj = GetObject();
            // A primitive held where a struct's field is wanted is taken as an address: the struct
            // is copied out of memory at ToIntPtr(), the field is set on that copy, and the copy is
            // written back to that address, which the wrapper keeps.
            if (obj != null && field.DeclaringType.IsValueType && obj.GetType().IsPrimitive)
            {
                obj = Marshal.PtrToStructure(ToIntPtr(), field.DeclaringType);
                field.SetValue(obj, value);
                Marshal.StructureToPtr(obj, ToIntPtr(), false);
                return;
            }
            field.SetValue(obj, value);
            if (!(obj is ValueType))
                return;
            ReplaceObject(obj);
        }

        /// <summary>
        /// Uses the same address rule as SetFieldValue; with a null object, FieldInfo.GetValue
        /// reads a static field.
        /// </summary>
        public virtual object GetFieldValue(FieldInfo field)
        {
            object obj = GetObject();
            if (obj != null && field.DeclaringType.IsValueType && obj.GetType().IsPrimitive)
                obj = Marshal.PtrToStructure(ToIntPtr(), field.DeclaringType);
            return field.GetValue(obj);
        }

        /// <summary>
        /// Extra integer flags kept beside the value; FromUInt64 reads bit 4 to decide whether the
        /// 64 bits are unsigned.
        /// </summary>
        public virtual void SetStoredInt(int value)
        {
            storedInt = value;
        }

        public virtual int GetStoredInt()
        {
            return storedInt;
        }

        /// <summary>
        /// Base wrappers report no type; subclasses that know one, such as EnumProxy and
        /// ArrayElementValue, override this.
        /// </summary>
        public virtual Type GetValueType()
        {
            throw new InvalidOperationException();
        }

        public virtual bool IsPlaceholder()
        {
            return false;
        }

        /// <summary>
        /// These defaults go through Convert on the boxed object, so they round to nearest rather
        /// than truncate, throw OverflowException when out of range, and give 0 or false for a null
        /// object.
        /// </summary>
        public virtual bool AsBoolean()
        {
            return Convert.ToBoolean(GetObject());
        }

        public virtual short AsInt16()
        {
            return Convert.ToInt16(GetObject());
        }

        public virtual uint AsUInt32()
        {
            return Convert.ToUInt32(GetObject());
        }

        public virtual int AsInt32()
        {
            return Convert.ToInt32(GetObject());
        }

        public virtual long AsInt64()
        {
            return Convert.ToInt64(GetObject());
        }

        public virtual ushort AsUInt16()
        {
            return Convert.ToUInt16(GetObject());
        }

        public virtual byte AsByte()
        {
            return Convert.ToByte(GetObject());
        }

        public virtual ulong AsUInt64()
        {
            return Convert.ToUInt64(GetObject());
        }

        public virtual float AsSingle()
        {
            return Convert.ToSingle(GetObject());
        }

        public virtual double ToDouble()
        {
            return Convert.ToDouble(GetObject());
        }

        public virtual char ToChar()
        {
            return Convert.ToChar(GetObject());
        }

        public virtual sbyte ToSByte()
        {
            return Convert.ToSByte(GetObject());
        }

        public virtual IntPtr ToIntPtr()
        {
            return new IntPtr(Convert.ToInt64(GetObject()));
        }

        public virtual UIntPtr ToUIntPtr()
        {
            return new UIntPtr(Convert.ToUInt64(GetObject()));
        }

        public virtual UIntPtr AsNativeUInt()
        {
            return ToUIntPtr();
        }

        /// <summary>
        /// Result is 1 when the object is null or its runtime type equals, derives from or
        /// implements type, else 0, so a null matches any type; a string checked against object
        /// gives 1, an int against string gives 0.
        /// </summary>
        public static Value MatchesType(Value value, Type type)
        {
            int flags = 0;
            object obj = value.GetObject();
            if (obj == null)
            {
                flags |= 1;
            }
            else
            {
                Type objectType = obj.GetType();
                if (objectType == type || type.IsAssignableFrom(objectType))
                    flags |= 1;
            }

            return new Int32Value(flags);
        }

        public virtual NumericValue AsNumericValue()
        {
            throw new InvalidOperationException();
        }
    }

    private abstract class NumericValue : Value
    {
    }

    private abstract class IndexedValueAccessor : Value
    {
    }

    private sealed class Int32Value : NumericValue
    {
        private int value;

        public Int32Value(int value)
        {
            this.value = value;
        }

        public override object GetObject()
        {
            return value;
        }
    }

    private sealed class NativeIntValue : NumericValue
    {
        private IntPtr value;

        public NativeIntValue(IntPtr value)
        {
            this.value = value;
        }

        public override object GetObject()
        {
            return value;
        }

        public override IntPtr ToIntPtr()
        {
            return value;
        }
    }

    /// <summary>
    /// Read-only record of a kind byte, an index and an offset, created through
    /// BlockInfo.AddRecord.
    /// </summary>
    private sealed class ExceptionHandlers
    {
        private int index;
        private int offset;
        private byte kind;

        public ExceptionHandlers(byte kind, int index, int offset)
        {
            this.kind = kind;
            this.index = index;
            this.offset = offset;
        }

        public int GetIndex()
        {
            return index;
        }

        public byte GetKind()
        {
            return kind;
        }

        public int GetOffset()
        {
            return offset;
        }
    }

    private sealed class BlockInfo
    {
        private int priority;
        private List<ExceptionHandlers> records = new List<ExceptionHandlers>();
        private int count;

        /// <summary>
        /// Sorts by count ascending, then by priority descending, and any instance sorts after
        /// null. With equal counts and priorities 5 here and 2 in other, 2.CompareTo(5) is -1, so
        /// this block comes first.
        /// </summary>
        public int CompareOrder(BlockInfo other)
        {
            if (other == null)
                return 1;
            int result = count.CompareTo(other.GetCount());
            if (result == 0)
                result = other.GetPriority().CompareTo(priority);
            return result;
        }

        public int GetPriority()
        {
            return priority;
        }

        public void AddRecord(byte kind, int index, int offset)
        {
            records.Add(new ExceptionHandlers(kind, index, offset));
        }

        public List<ExceptionHandlers> GetRecords()
        {
            return records;
        }

        public int GetCount()
        {
            return count;
        }
    }

    /// <summary>
    /// Owns pinned GCHandles; each address from PinObject stays valid only until Dispose frees the
    /// handles, so callers must finish with the pointers before disposing.
    /// </summary>
    private sealed class ArgumentBuffer : IDisposable
    {
        private List<GCHandle> handles;

        public ArgumentBuffer()
        {
            handles = new List<GCHandle>();
        }

        public void Dispose()
        {
            foreach (GCHandle handle in handles)
                handle.Free();
            // Clearing after freeing makes a second Dispose do nothing and lets the buffer be
            // reused.
            handles.Clear();
        }

        public IntPtr PinObject(object obj)
        {
            // Pinning throws ArgumentException for objects with non-blittable content; the handle
            // is recorded only after Alloc succeeds.
            GCHandle handle = GCHandle.Alloc(obj, GCHandleType.Pinned);
            handles.Add(handle);
            return handle.AddrOfPinnedObject();
        }
    }

    private sealed partial class FloatValue : NumericValue
    {
        /// <summary>
        /// Single-precision operand; the static helpers read both sides with AsSingle, so any Value
        /// convertible to float can be combined.
        /// </summary>
        private float value;

        public FloatValue(float value)
        {
            this.value = value;
        }

        public static Value Add(Value left, Value right)
        {
            return new FloatValue(left.AsSingle() + right.AsSingle());
        }

        /// <summary>
        /// Float division does not throw on zero: 1/0 gives positive infinity and 0/0 gives NaN;
        /// Quotient behaves the same.
        /// </summary>
        public static Value Divide(Value left, Value right)
        {
            return new FloatValue(left.AsSingle() / right.AsSingle());
        }

        public static Value FromUInt64(Value source)
        {
            ulong bits = source.AsUInt64();
            float result;
            // Bit 4 of the stored flags marks the source as unsigned. With all 64 bits set, the
            // unsigned path gives about 1.8447e19 while the signed path reads them as -1 and gives
            // -1.0.
            if ((source.GetStoredInt() & 4) != 0)
                result = bits;
            else
                result = (long)bits;
            return new FloatValue(result);
        }

        public static Value Modulo(Value left, Value right)
        {
            // Float remainder keeps the dividend's sign: -7 % 3 gives -1.
            return new FloatValue(left.AsSingle() % right.AsSingle());
        }

        public static Value Clone(Value source)
        {
            return new FloatValue(source.AsSingle());
        }

        public static Value Negate(Value source)
        {
            return new FloatValue(-source.AsSingle());
        }

        public static Value Compare(Value left, Value right)
        {
            float leftValue = left.AsSingle();
            float rightValue = right.AsSingle();
            int flags = 0;
            // Flags: 2 vs 2 gives 1, 1.5 vs 2 gives 32, 3 vs 2 gives 0; a NaN on either side fails
            // both tests and also gives 0.
            if (leftValue == rightValue)
                flags |= 1;
            else if (leftValue < rightValue)
                flags |= 32;
            return new Int32Value(flags);
        }

        public static Value Quotient(Value left, Value right)
        {
            return new FloatValue(left.AsSingle() / right.AsSingle());
        }

        public override IntPtr ToIntPtr()
        {
            // On 64-bit the float is truncated to long, on 32-bit to int through AsInt32; 3.9
            // becomes address 3 either way.
            return new IntPtr(IntPtr.Size != 4 ? (long)AsSingle() : AsInt32());
        }

        public override object GetObject()
        {
            return value;
        }

        public override void ReplaceObject(object obj)
        {
            // Accepts any convertible replacement and narrows it to float, so a double write-back
            // loses precision.
            value = Convert.ToSingle(obj);
        }

        public override double ToDouble()
        {
            return value;
        }

        /// <summary>
        /// Unlike the Convert-based defaults, these casts truncate toward zero: 2.7 gives 2 and
        /// -2.7 gives -2.
        /// </summary>
        public override int AsInt32()
        {
            return (int)value;
        }

        public override short AsInt16()
        {
            return (short)value;
        }

        public override uint AsUInt32()
        {
            return (uint)value;
        }

        public override UIntPtr ToUIntPtr()
        {
            return new UIntPtr(IntPtr.Size != 4 ? (ulong)value : (uint)value);
        }

        public override bool AsBoolean()
        {
            return Convert.ToBoolean(value);
        }

        public override char ToChar()
        {
            // Goes through ushort so the char takes the 16-bit code of the truncated value, e.g.
            // 65.9 gives 'A'.
            return (char)(ushort)value;
        }

        public override long AsInt64()
        {
            return (long)value;
        }

        public override sbyte ToSByte()
        {
            return (sbyte)value;
        }

        public override ushort AsUInt16()
        {
            return (ushort)value;
        }

        public override byte AsByte()
        {
            return (byte)value;
        }

        public override ulong AsUInt64()
        {
            return (ulong)value;
        }

        public override float AsSingle()
        {
            return value;
        }

        public override Value Clone()
        {
            return new FloatValue(value);
        }
    }

    private sealed class BoxedValue : NumericValue
    {
        private object boxedValue;

        public BoxedValue(object value)
        {
            boxedValue = value;
        }

        /// <summary>
        /// Compares references, so equality means the same instance or both null; 32 marks a null
        /// left against a non-null right, and every other unequal pair gives 0.
        /// </summary>
        public static Value CompareObjects(Value left, Value right)
        {
            object leftObject = left.GetObject();
            object rightObject = right.GetObject();
            int flags = 0;
            if (leftObject == rightObject)
                flags |= 1;
            else if (leftObject == null)
                flags |= 32;
            return new Int32Value(flags);
        }

        public override object GetObject()
        {
            return boxedValue;
        }

        public override void ReplaceObject(object value)
        {
            boxedValue = value;
        }

        public override Value Clone()
        {
            return new BoxedValue(boxedValue);
        }
    }

    private sealed partial class EnumProxy : NumericValue
    {
        /// <summary>
        /// Integer operand the conversions below delegate to; enumValue keeps the enum itself for
        /// Clone and GetValueType.
        /// </summary>
        private Value target;
        private Enum enumValue;

        public EnumProxy(Enum value)
        {
            enumValue = value;
            target = FromEnum(value);
        }

        public override object GetObject()
        {
            return target.GetObject();
        }

        /// <summary>
        /// Widens by underlying type: signed types up to 32 bits go through Int32, unsigned ones up
        /// to 32 bits are reinterpreted as int (UInt32 0xFFFFFFFF becomes -1), and 64-bit types go
        /// to LongValue with UInt64 reinterpreted as long; any other type code throws.
        /// </summary>
        private static Value FromEnum(Enum value)
        {
            switch (value.GetTypeCode())
            {
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                    return new Int32Value(Convert.ToInt32(value));
                case TypeCode.Byte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                    return new Int32Value((int)Convert.ToUInt32(value));
                case TypeCode.Int64:
                    return new LongValue(Convert.ToInt64(value));
                case TypeCode.UInt64:
                    return new LongValue((long)Convert.ToUInt64(value));
                default:
                    throw new InvalidOperationException();
            }
        }

        public override byte AsByte()
        {
            return target.AsByte();
        }

        public override Value Clone()
        {
            return new EnumProxy(enumValue);
        }

        public override Type GetValueType()
        {
            return enumValue.GetType();
        }

        public override long AsInt64()
        {
            return target.AsInt64();
        }

        public override int AsInt32()
        {
            return target.AsInt32();
        }

        public override uint AsUInt32()
        {
            return target.AsUInt32();
        }

        public override IntPtr ToIntPtr()
        {
            // Pointer width picks the conversion: the 64-bit value in 64-bit processes, the 32-bit
            // one otherwise.
            return new IntPtr(IntPtr.Size != 4 ? AsInt64() : AsInt32());
        }

        public override UIntPtr ToUIntPtr()
        {
            return new UIntPtr(IntPtr.Size != 4 ? AsUInt64() : AsUInt32());
        }

        public override sbyte ToSByte()
        {
            return target.ToSByte();
        }
    }

    private sealed partial class ArrayElementValue : IndexedValueAccessor
    {
        /// <summary>
        /// Refers to a live slot: each read and write goes to array[index], so changes made
        /// elsewhere are seen.
        /// </summary>
        private int index;
        private Array array;

        public ArrayElementValue(Array array, int index)
        {
            this.array = array;
            this.index = index;
        }

        public override Value Clone()
        {
            return new ArrayElementValue(array, index);
        }

        public override Type GetValueType()
        {
            return array.GetType().GetElementType();
        }

        public override void ReplaceObject(object value)
        {
            // Array.SetValue accepts only widening primitive conversions, so the value is first
            // converted to the element type; writing Int32 5 into a byte[] stores 5, while 300
            // throws OverflowException. Element types not listed, such as bool, float, double or
            // references, pass through unchanged.
            switch (Type.GetTypeCode(GetValueType()))
            {
                case TypeCode.Char:
                    value = Convert.ToChar(value);
                    break;
                case TypeCode.SByte:
                    value = Convert.ToSByte(value);
                    break;
                case TypeCode.Byte:
                    value = Convert.ToByte(value);
                    break;
                case TypeCode.Int16:
                    value = Convert.ToInt16(value);
                    break;
                case TypeCode.UInt16:
                    value = Convert.ToUInt16(value);
                    break;
                case TypeCode.Int32:
                    value = Convert.ToInt32(value);
                    break;
                case TypeCode.UInt32:
                    value = Convert.ToUInt32(value);
                    break;
                case TypeCode.Int64:
                    value = Convert.ToInt64(value);
                    break;
                case TypeCode.UInt64:
                    value = Convert.ToUInt64(value);
                    break;
            }

            array.SetValue(value, index);
        }

        public override object GetObject()
        {
            return array.GetValue(index);
        }
    }
}
