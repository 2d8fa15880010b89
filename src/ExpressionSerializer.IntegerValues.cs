/*
 * Holds interpreter values of several widths so that each can be read back through a shared set of
 * conversion methods. It also supplies the 64-bit arithmetic the interpreter runs on them. The
 * byte, 16-bit and 64-bit holders convert their stored number with widening or truncating casts.
 * The wrapper classes pass each call on to an inner value, and one of them places a memory barrier
 * around each access. Multiplication builds the full 128-bit product from 32-bit limbs, and the
 * upper half decides which overflow flag the 64-bit result gets.
 */
using System;
using System.Reflection;
using System.Threading;

public partial class ExpressionSerializer
{
	
	private sealed partial class ShortValue : Value
	{
		
		private ushort shortValue;

		
		public ShortValue(ushort value)
		{
			this.shortValue = value;
		}

		
		public override object GetObject()
		{
			return this.shortValue;
		}

		
		public override uint AsUInt32()
		{
			// Zero-extends the 16-bit value, so 0xFFFF reads back as 65535.
			return shortValue;
		}

		
		public override void SetObject(object value)
		{
			// Convert.ToUInt16 throws OverflowException for numbers outside 0..65535, and the
			// assignment is then skipped, so the old value stays.
			this.shortValue = Convert.ToUInt16(value);
		}
	}

	
	private sealed partial class ObjectWrapper : IndexedValueAccessor
	{
		
		/// <summary>
		/// Every member shown hands its work to this value, and the wrapper keeps no state of its
		/// own.
		/// </summary>
		private Value inner;

		
		public ObjectWrapper(Value value)
		{
			this.inner = value;
		}

		
		public override object GetFieldValue(FieldInfo field)
		{
			return this.inner.GetFieldValue(field);
		}

		public override Type GetValueType()
		{
			return this.inner.GetValueType();
		}

		public override void SetObject(object value)
		{
			this.inner.SetObject(value);
		}

		public override object GetObject()
		{
			return this.inner.GetObject();
		}

		public override Value Clone()
		{
			// Passes the same inner reference to the new wrapper instead of cloning the inner
			// value.
			return new ObjectWrapper(this.inner);
		}

		
		public override void SetFieldValue(FieldInfo field, object value)
		{
			this.inner.SetFieldValue(field, value);
		}
	}

	
	private sealed partial class PointerValue : Value
	{
		
		private Type valueType;

		
		private object boxedValue;

		
		public PointerValue(object value, Type type)
		{
			this.boxedValue = value;
			this.valueType = type;
		}

		
		public override unsafe NumericValue AsNumericValue()
		{
			IntPtr pointer;
			// A null boxed value reads as a zero pointer instead of reaching Pointer.Unbox.
			if (this.boxedValue != null)
			{
				// Pointer.Unbox takes a boxed System.Reflection.Pointer and yields its address,
				// which is then held as a native-int numeric value.
				void* unboxed = Pointer.Unbox(this.boxedValue);
				pointer = new IntPtr(unboxed);
			}
			else
			{
				pointer = IntPtr.Zero;
			}
			return new NativeIntValue(pointer);
		}

		
		public override Value Clone()
		{
			return new PointerValue(this.boxedValue, this.valueType);
		}

		
		public override Type GetValueType()
		{
			return this.valueType;
		}

		
		public override object GetObject()
		{
			return this.boxedValue;
		}

		
		public override void SetObject(object value)
		{
			this.boxedValue = value;
		}
	}

	
	/// <summary>
	/// Holds a 128-bit product as two 64-bit halves, which are filled by the multiply methods.
	/// </summary>
	private sealed class WideInteger
	{
		
		/// <summary>
		/// After a multiply, this field holds bits 64..127 of the product.
		/// </summary>
		public ulong High;

		
		/// <summary>
		/// After a multiply, this field holds bits 0..63 of the product.
		/// </summary>
		public ulong Low;

		
		public void MultiplyUnsigned(ulong left, ulong right)
		{
			// Splits the operands into little-endian 32-bit limbs, with index 0 lowest; the result
			// limbs use the same order, and index 4 is never written.
			uint[] leftParts = new uint[2];
			uint[] rightParts = new uint[2];
			uint[] result = new uint[5];
			leftParts[0] = (uint)left;
			leftParts[1] = (uint)(left >> 32);
			rightParts[0] = (uint)right;
			rightParts[1] = (uint)(right >> 32);
			for (int i = 0; i < 2; i++)
			{
				for (int j = 0; j < 2; j++)
				{
					// The top half of a 32x32 product is at most 0xFFFFFFFE, so adding the carry
					// to it in the next step cannot wrap.
					ulong product = (ulong)leftParts[i] * rightParts[j];
					int index = i + j;
					uint carry = AddWithCarry(ref result[index++], (uint)product);
					carry = AddWithCarry(ref result[index++], (uint)(product >> 32) + carry);
					// Ripples any remaining carry into higher limbs; a full product always fits in
					// four limbs.
					while (index < 4 && carry != 0U)
					{
						carry = AddWithCarry(ref result[index++], carry);
					}
				}
			}
			// For example, 0xFFFFFFFFFFFFFFFF × 2 gives the limbs FFFFFFFE, FFFFFFFF, 1, 0, so
			// Low = 0xFFFFFFFFFFFFFFFE and High = 1.
			this.Low = result[0] + ((ulong)result[1] << 32);
			this.High = result[2] + ((ulong)result[3] << 32);
		}

		
		public void MultiplySigned(long left, long right)
		{
			// Multiplies the magnitudes and fixes the sign afterwards; long.MinValue negates to
			// itself, but its ulong cast is 2^63, which is its magnitude.
			bool leftNegative = left < 0L;
			if (leftNegative)
			{
				left = -left;
			}
			bool rightNegative = right < 0L;
			if (rightNegative)
			{
				right = -right;
			}
			MultiplyUnsigned((ulong)left, (ulong)right);
			// For example, -1 × 2 multiplies 1 × 2 = 2, and negation then leaves Low =
			// 0xFFFFFFFFFFFFFFFE and High as all ones, which is -2.
			if (leftNegative ^ rightNegative)
			{
				Negate();
			}
		}

		
		/// <summary>
		/// Negates the 128-bit value in two's complement. Low is negated, and High becomes ~High
		/// plus one only when Low was zero. The plus one comes from decrementing before inverting,
		/// since ~(x - 1) equals -x.
		/// </summary>
		public void Negate()
		{
			ulong previous = this.Low;
			this.Low = (ulong)(-(long)this.Low);
			if (previous == 0UL)
			{
				this.High = this.High - 1UL;
			}
			this.High = ~this.High;
		}

		
		/// <summary>
		/// Returns 1 when the unsigned sum wrapped, which shows as a result smaller than before;
		/// for example, 0xFFFFFFFF + 2 leaves 1 and returns 1.
		/// </summary>
		private uint AddWithCarry(ref uint target, uint addend)
		{
			uint previous = target;
			target = target + addend;
			if (target >= previous)
			{
				return 0U;
			}
			return 1U;
		}
	}

	
	private sealed partial class ByteValue : Value
	{
		
		private byte byteValue;

		
		public ByteValue(byte value)
		{
			this.byteValue = value;
		}

		
		public override object GetObject()
		{
			return this.byteValue;
		}

		
		public override NumericValue AsNumericValue()
		{
			// Widens the byte to Int32Value, so numeric operations see it as 0..255.
			return new Int32Value(this.AsInt32());
		}

		
		public override void SetObject(object value)
		{
			// Convert.ToByte throws OverflowException for values outside 0..255.
			this.byteValue = Convert.ToByte(value);
		}

		
		public override sbyte ToSByte()
		{
			// Reinterprets the bits, so 200 reads as -56 in the default unchecked context.
			return (sbyte)this.byteValue;
		}

		
		public override int AsInt32()
		{
			return this.byteValue;
		}

		
		public override byte AsByte()
		{
			return this.byteValue;
		}

		
		public override uint AsUInt32()
		{
			return this.byteValue;
		}

		
		public override ushort AsUInt16()
		{
			return this.byteValue;
		}

		
		public override Value Clone()
		{
			return new ByteValue(this.byteValue);
		}

		
		public override short AsInt16()
		{
			return this.byteValue;
		}
	}

	
	/// <summary>
	/// Value reads take a full memory barrier after the inner read, and writes take one before the
	/// inner write. GetValueType and IsPlaceholder pass through with no barrier, and Clone always
	/// throws.
	/// </summary>
	private sealed class VolatileValue : NumericValue
	{
		
		private Value target;

		
		public VolatileValue(Value value)
		{
			this.target = value;
		}

		
		public override long AsInt64()
		{
			long result = this.target.AsInt64();
			Thread.MemoryBarrier();
			return result;
		}

		
		public override void SetObject(object value)
		{
			Thread.MemoryBarrier();
			this.target.SetObject(value);
		}

		
		public override object GetObject()
		{
			object result = this.target.GetObject();
			Thread.MemoryBarrier();
			return result;
		}

		
		public override double ToDouble()
		{
			double result = this.target.ToDouble();
			Thread.MemoryBarrier();
			return result;
		}

		
		public override short AsInt16()
		{
			short result = this.target.AsInt16();
			Thread.MemoryBarrier();
			return result;
		}

		
		public override uint AsUInt32()
		{
			uint result = this.target.AsUInt32();
			Thread.MemoryBarrier();
			return result;
		}

		
		public override ushort AsUInt16()
		{
			ushort result = this.target.AsUInt16();
			Thread.MemoryBarrier();
			return result;
		}

		
		public override float AsSingle()
		{
			float result = this.target.AsSingle();
			Thread.MemoryBarrier();
			return result;
		}

		
		public override int AsInt32()
		{
			int result = this.target.AsInt32();
			Thread.MemoryBarrier();
			return result;
		}

		
		public override Type GetValueType()
		{
			return this.target.GetValueType();
		}

		
		public override byte AsByte()
		{
			byte result = this.target.AsByte();
			Thread.MemoryBarrier();
			return result;
		}

		
		public override sbyte ToSByte()
		{
			sbyte result = this.target.ToSByte();
			Thread.MemoryBarrier();
			return result;
		}

		
		public override object GetFieldValue(FieldInfo field)
		{
			object result = this.target.GetFieldValue(field);
			Thread.MemoryBarrier();
			return result;
		}

		
		public override ulong AsUInt64()
		{
			ulong result = this.target.AsUInt64();
			Thread.MemoryBarrier();
			return result;
		}

		
		public override bool AsBoolean()
		{
			bool result = this.target.AsBoolean();
			Thread.MemoryBarrier();
			return result;
		}

		
		public override bool IsPlaceholder()
		{
			return this.target.IsPlaceholder();
		}

		
		public override Value Clone()
		{
			throw new InvalidOperationException();
		}

		
		public override void SetFieldValue(FieldInfo field, object value)
		{
			Thread.MemoryBarrier();
			this.target.SetFieldValue(field, value);
		}
	}

	
	private sealed partial class LongValue : NumericValue
	{
		
		private long longValue;

		
		public LongValue(long value)
		{
			this.longValue = value;
		}

		
		public override object GetObject()
		{
			return this.longValue;
		}

		
		/// <summary>
		/// Returns bits 0..63 of the product and records in the stored int when the full product
		/// does not fit. When bit 4 of right's stored int is set, both operands are read as
		/// unsigned.
		/// </summary>
		public static Value Multiply(Value left, Value right)
		{
			if ((right.GetStoredInt() & 4) != 0)
			{
				ulong leftValue = left.AsUInt64();
				ulong rightValue = right.AsUInt64();
				WideInteger product = new WideInteger();
				product.MultiplyUnsigned(leftValue, rightValue);
				LongValue result = new LongValue((long)product.Low);
				// A nonzero upper half means the unsigned product exceeded 64 bits; for example,
				// 0xFFFFFFFFFFFFFFFF × 2 leaves an upper half of 1 and sets 64.
				if (product.High != 0UL)
				{
					result.SetStoredInt(64);
				}
				return result;
			}
			long leftSigned = left.AsInt64();
			long rightSigned = right.AsInt64();
			WideInteger signedProduct = new WideInteger();
			signedProduct.MultiplySigned(leftSigned, rightSigned);
			LongValue signedResult = new LongValue((long)signedProduct.Low);
			// A signed product fits only when the upper half is the sign extension of the lower
			// half. For example, -1 × 2 gives a lower half of -2 and an upper half of -1, so no 16
			// flag is set.
			long expectedHigh = (long)signedProduct.Low >= 0L ? 0L : -1L;
			if ((long)signedProduct.High != expectedHigh)
			{
				signedResult.SetStoredInt(16);
			}
			return signedResult;
		}

		
		public override uint AsUInt32()
		{
			// Keeps the low 32 bits, so 0x100000005 reads as 5.
			return (uint)this.longValue;
		}

		
		public override byte AsByte()
		{
			return (byte)this.longValue;
		}

		
		public override float AsSingle()
		{
			// A float keeps 24 significant bits, so values above 2^24 may round.
			return this.longValue;
		}

		
		public override bool AsBoolean()
		{
			return this.longValue != 0L;
		}

		public override double ToDouble()
		{
			return this.longValue;
		}

		public override void SetObject(object value)
		{
			// Convert.ToInt64 rounds fractional doubles to the nearest even value and throws
			// OverflowException when the value is out of range.
			this.longValue = Convert.ToInt64(value);
		}

		public override short AsInt16()
		{
			return (short)this.longValue;
		}

		public override long AsInt64()
		{
			return this.longValue;
		}

		/// <summary>
		/// Uses the same bit-4 test as Multiply to pick unsigned or signed division. A zero divisor
		/// raises DivideByZeroException, and signed division truncates, so -7 / 2 gives -3.
		/// </summary>
		public static Value Divide(Value dividend, Value divisor)
		{
			long quotient;
			if ((divisor.GetStoredInt() & 4) != 0)
			{
				ulong unsignedDividend = dividend.AsUInt64();
				ulong unsignedDivisor = divisor.AsUInt64();
				quotient = (long)(unsignedDividend / unsignedDivisor);
			}
			else
			{
				long signedDividend = dividend.AsInt64();
				long signedDivisor = divisor.AsInt64();
				quotient = signedDividend / signedDivisor;
			}
			return new LongValue(quotient);
		}

		
		public static Value BitwiseNor(Value left, Value right)
		{
			// Computes ~(left | right); for example, low bits 1100 and 1010 give 0001, with every
			// higher bit set.
			ulong invertedLeft = ~left.AsUInt64();
			ulong invertedRight = ~right.AsUInt64();
			return new LongValue((long)(invertedLeft & invertedRight));
		}

		
		public static Value ShiftLeft(Value value, Value count)
		{
			long shifted = value.AsInt64();
			int shift = count.AsInt32();
			// C# masks a long shift count to its low 6 bits, so a count of 65 shifts by 1.
			return new LongValue(shifted << shift);
		}

		
		public override UIntPtr AsNativeUInt()
		{
			long value;
			// In a 32-bit process the value is cut to its low 32 bits, because the UIntPtr
			// constructor throws OverflowException there for larger values; -1 becomes 0xFFFFFFFF.
			if (UIntPtr.Size != 4)
			{
				value = this.longValue;
			}
			else
			{
				value = (uint)this.longValue;
			}
			return new UIntPtr((ulong)value);
		}

		
		public override char ToChar()
		{
			// Keeps the low 16 bits as a UTF-16 code unit.
			return (char)this.longValue;
		}

		
		public static Value BitwiseNand(Value left, Value right)
		{
			// ~left | ~right equals ~(left & right); for example, 1100 and 1010 give 0111 in the
			// low bits, with every higher bit set.
			ulong invertedLeft = ~left.AsUInt64();
			ulong invertedRight = ~right.AsUInt64();
			return new LongValue((long)(invertedLeft | invertedRight));
		}

		
		public override ulong AsUInt64()
		{
			return (ulong)this.longValue;
		}
	}
}
