/*
 * Exercises the private nested value classes of ExpressionSerializer through the Interpreter
 * helper, which finds each nested type by name, builds it with any constructor and calls methods
 * by name and argument count. The tests construct numeric, boxed, enum, pointer and array-slot
 * values and assert their conversions, arithmetic and the flags it sets, comparisons and type
 * checks. Further tests check that writes through wrappers reach the object or array behind them,
 * that ArgumentBuffer pins until disposed, and that BlockInfo keeps records and orders blocks.
 * Long attaches a stored flag integer to each LongValue, so operands can carry flag 4.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Xunit;

/// <summary>
/// Reaches the private nested classes of ExpressionSerializer by reflection.
/// </summary>
internal static class Interpreter
{
	/// <summary>
	/// Covers every member kind, so private constructors, methods and fields, static or instance,
	/// are all found by the helpers below.
	/// </summary>
	private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

	public static Type Type(string name)
	{
		// Only non-public nested types are searched; a wrong name gives null, and New or Call on
		// it then fail.
		return typeof(ExpressionSerializer).GetNestedType(name, BindingFlags.NonPublic);
	}

	public static object New(string type, params object[] args)
	{
		// A single null argument must be passed as new object[] { null }, since a bare null would
		// become the params array itself.
		return Activator.CreateInstance(Type(type), All, null, args, null);
	}

	/// <summary>
	/// Calls a static method when target is a Type, else an instance method, and rethrows what
	/// the method threw.
	/// </summary>
	public static object Call(object target, string method, params object[] args)
	{
		// A Type target selects static methods on that type; any other object selects instance
		// methods on its runtime type.
		Type type = target as Type ?? target.GetType();
		// Overloads with the same parameter count are not told apart by argument types, and First
		// throws InvalidOperationException when nothing matches.
		MethodInfo info = type.GetMethods(All).First(m => m.Name == method && m.IsStatic == target is Type && m.GetParameters().Length == args.Length);
		try
		{
			// Static methods are invoked with a null instance.
			return info.Invoke(target is Type ? null : target, args);
		}
		catch (TargetInvocationException e)
		{
			// Rethrowing the inner exception with its own stack lets Assert.Throws see the
			// method's exception type instead of TargetInvocationException.
			ExceptionDispatchInfo.Capture(e.InnerException).Throw();
			// C# flow rules need this; Throw above never returns.
			throw;
		}
	}

	public static object Read(object value)
	{
		// Unwraps a value object through its GetObject instance method.
		return Call(value, "GetObject");
	}

	public static void Set(object owner, string field, object value)
	{
		// GetField returns null for an unknown name, which then fails with NullReferenceException.
		owner.GetType().GetField(field, All).SetValue(owner, value);
	}
}

public class ExpressionSerializerTests
{
	/// <summary>
	/// The sbyte, uint, ulong and long underlying types give EnumProxy sign-extension, wrap-around
	/// and truncation cases.
	/// </summary>
	private enum SignedByteEnum : sbyte { Minus = -5 }

	private enum UIntEnum : uint { All = 0xFFFFFFFFu }

	private enum ULongEnum : ulong { All = ulong.MaxValue }

	private enum LongEnum : long { Big = 0x100000005L }

	/// <summary>
	/// A struct, so reading it out of an array yields a copy.
	/// </summary>
	private struct Point
	{
		public int X;

		public int Y;
	}

	/// <summary>
	/// A class, so writes through a wrapper land in the instance the test keeps.
	/// </summary>
	private class Box
	{
		public int X;
	}

	/// <summary>
	/// Type handles used as Call targets, which then selects the static operators of these nested
	/// classes.
	/// </summary>
	private static readonly Type LongValue = Interpreter.Type("LongValue");

	private static readonly Type FloatValue = Interpreter.Type("FloatValue");

	private static object Long(long value, int flags = 0)
	{
		object result = Interpreter.New("LongValue", value);
		Interpreter.Call(result, "SetStoredInt", flags);
		return result;
	}

	/// <summary>
	/// Always built from a float, so integer literals such as Float(1) become 1f.
	/// </summary>
	private static object Float(float value)
	{
		return Interpreter.New("FloatValue", value);
	}

	[Fact]
	public void EachValueTypeConvertsThroughTheSharedMembers()
	{
		// 0xFFFF is 65535 as UInt32 and Int32 but does not fit Int16, so AsInt16 must throw
		// OverflowException.
		object shortValue = Interpreter.New("ShortValue", (ushort)0xFFFF);
		Assert.Equal(65535u, Interpreter.Call(shortValue, "AsUInt32"));
		Assert.Equal(65535, Interpreter.Call(shortValue, "AsInt32"));
		Assert.Throws<OverflowException>(() => Interpreter.Call(shortValue, "AsInt16"));

		object byteValue = Interpreter.New("ByteValue", (byte)200);
		// 200 read as sbyte is 200 - 256 = -56, while AsNumericValue keeps it as the int 200.
		Assert.Equal((sbyte)-56, Interpreter.Call(byteValue, "ToSByte"));
		Assert.Equal(200, Interpreter.Read(Interpreter.Call(byteValue, "AsNumericValue")));

		// 0x100000005 keeps only its low 32 bits, 5, in AsUInt32, AsByte and ToChar; being
		// nonzero, it is true for AsBoolean.
		object longValue = Long(0x100000005L);
		Assert.Equal(5u, Interpreter.Call(longValue, "AsUInt32"));
		Assert.Equal((byte)5, Interpreter.Call(longValue, "AsByte"));
		Assert.Equal('\u0005', Interpreter.Call(longValue, "ToChar"));
		Assert.Equal(true, Interpreter.Call(longValue, "AsBoolean"));
		// -1 as a native unsigned integer is all ones, read back as ulong.MaxValue on a 64-bit
		// process.
		Assert.Equal(ulong.MaxValue, ((UIntPtr)Interpreter.Call(Long(-1), "AsNativeUInt")).ToUInt64());

		// The float casts truncate toward zero, where the Convert-based defaults round.
		Assert.Equal(2, Interpreter.Call(Float(2.7f), "AsInt32"));
		Assert.Equal(-2L, Interpreter.Call(Float(-2.7f), "AsInt64"));
		// 65.9 truncates to 65, the code of 'A'.
		Assert.Equal('A', Interpreter.Call(Float(65.9f), "ToChar"));
		Assert.Equal(new IntPtr(3), Interpreter.Call(Float(3.9f), "ToIntPtr"));
		// A boxed double 2.5 gives 2, which both truncation and Convert's round-half-to-even would
		// yield.
		Assert.Equal(2, Interpreter.Call(Interpreter.New("BoxedValue", 2.5), "AsInt32"));

		// EnumProxy converts from the underlying value: sbyte -5 stays -5, uint 0xFFFFFFFF reads
		// as Int32 -1 and ulong.MaxValue as Int64 -1.
		Assert.Equal(-5, Interpreter.Call(Interpreter.New("EnumProxy", SignedByteEnum.Minus), "AsInt32"));
		Assert.Equal(-1, Interpreter.Call(Interpreter.New("EnumProxy", UIntEnum.All), "AsInt32"));
		Assert.Equal(-1L, Interpreter.Call(Interpreter.New("EnumProxy", ULongEnum.All), "AsInt64"));
		// 0x100000005 cut to 32 bits is 5, and the clone still reports the enum type rather than
		// long.
		object longEnum = Interpreter.New("EnumProxy", LongEnum.Big);
		Assert.Equal(5u, Interpreter.Call(longEnum, "AsUInt32"));
		Assert.Equal(typeof(LongEnum), Interpreter.Call(Interpreter.Call(longEnum, "Clone"), "GetValueType"));

		// ObjectWrapper reads through to the inner value's object, the byte 7.
		object wrapper = Interpreter.New("ObjectWrapper", Interpreter.New("ByteValue", (byte)7));
		Assert.Equal((byte)7, Interpreter.Read(wrapper));

		unsafe
		{
			// A boxed byte* at 0x1234 converts to that address as IntPtr.
			object pointer = Interpreter.New("PointerValue", Pointer.Box((void*)0x1234, typeof(byte*)), typeof(byte*));
			Assert.Equal(new IntPtr(0x1234), Interpreter.Call(Interpreter.Call(pointer, "AsNumericValue"), "ToIntPtr"));
		}
		object nullPointer = Interpreter.New("PointerValue", null, typeof(byte*));
		Assert.Equal(IntPtr.Zero, Interpreter.Call(Interpreter.Call(nullPointer, "AsNumericValue"), "ToIntPtr"));

		short[] array = { 1, -2 };
		// The slot is read live: changing array[1] after construction shows -3, and the reported
		// type is the element type short.
		object element = Interpreter.New("ArrayElementValue", array, 1);
		array[1] = -3;
		Assert.Equal(-3L, Interpreter.Call(element, "AsInt64"));
		Assert.Equal(typeof(short), Interpreter.Call(element, "GetValueType"));
	}

	[Fact]
	public void LongValueArithmeticSetsItsFlags()
	{
		// -1 * 2 = -2 fits, so no flag is set.
		object product = Interpreter.Call(LongValue, "Multiply", Long(-1), Long(2));
		Assert.Equal(-2L, Interpreter.Read(product));
		Assert.Equal(0, Interpreter.Call(product, "GetStoredInt"));
		// long.MaxValue * 2 wraps to -2 and sets flag 16, as does 2^32 * 2^32, which wraps to 0.
		product = Interpreter.Call(LongValue, "Multiply", Long(long.MaxValue), Long(2));
		Assert.Equal(-2L, Interpreter.Read(product));
		Assert.Equal(16, Interpreter.Call(product, "GetStoredInt"));
		product = Interpreter.Call(LongValue, "Multiply", Long(0x100000000L), Long(0x100000000L));
		Assert.Equal(0L, Interpreter.Read(product));
		Assert.Equal(16, Interpreter.Call(product, "GetStoredInt"));

		// Flag 4 on the right operand makes both unsigned.
		product = Interpreter.Call(LongValue, "Multiply", Long(-1), Long(2, 4));
		Assert.Equal(-2L, Interpreter.Read(product));
		// Unsigned, -1 is 2^64 - 1; doubling it overflows to 2^64 - 2, read as -2, and sets flag
		// 64.
		Assert.Equal(64, Interpreter.Call(product, "GetStoredInt"));
		// (2^32 - 1)^2 = 0xFFFFFFFE00000001 fits in 64 unsigned bits, so no flag, though it is
		// negative as a signed long.
		product = Interpreter.Call(LongValue, "Multiply", Long(0xFFFFFFFFL), Long(0xFFFFFFFFL, 4));
		Assert.Equal(unchecked((long)0xFFFFFFFE00000001UL), Interpreter.Read(product));
		Assert.Equal(0, Interpreter.Call(product, "GetStoredInt"));

		// Signed division truncates toward zero, -7 / 2 = -3; unsigned, (2^64 - 1) / 2 = 2^63 - 1
		// = long.MaxValue.
		Assert.Equal(-3L, Interpreter.Read(Interpreter.Call(LongValue, "Divide", Long(-7), Long(2))));
		Assert.Equal(long.MaxValue, Interpreter.Read(Interpreter.Call(LongValue, "Divide", Long(-1), Long(2, 4))));
		Assert.Throws<DivideByZeroException>(() => Interpreter.Call(LongValue, "Divide", Long(1), Long(0)));

		// 12 | 10 = 14 and 12 & 10 = 8, so NOR and NAND give their complements.
		Assert.Equal(~14L, Interpreter.Read(Interpreter.Call(LongValue, "BitwiseNor", Long(12), Long(10))));
		Assert.Equal(~8L, Interpreter.Read(Interpreter.Call(LongValue, "BitwiseNand", Long(12), Long(10))));
		// A count of 65 acts as 1, as with C#'s masking of 64-bit shift counts: 3 << 1 = 6.
		Assert.Equal(6L, Interpreter.Read(Interpreter.Call(LongValue, "ShiftLeft", Long(3), Long(65))));
	}

	[Fact]
	public void FloatArithmeticAndComparisons()
	{
		// The long 2 is converted, so 1.5 + 2 = 3.5.
		Assert.Equal(3.5f, Interpreter.Read(Interpreter.Call(FloatValue, "Add", Float(1.5f), Long(2))));
		// Float division by zero gives infinity rather than throwing.
		Assert.Equal(float.PositiveInfinity, Interpreter.Read(Interpreter.Call(FloatValue, "Divide", Float(1), Float(0))));
		// The remainder takes the dividend's sign: -7 % 3 = -1.
		Assert.Equal(-1f, Interpreter.Read(Interpreter.Call(FloatValue, "Modulo", Float(-7), Float(3))));
		// FromUInt64 reads -1 as signed without flag 4 and as 2^64 - 1 with it.
		Assert.Equal(-1f, Interpreter.Read(Interpreter.Call(FloatValue, "FromUInt64", Long(-1))));
		Assert.Equal(18446744073709551615f, Interpreter.Read(Interpreter.Call(FloatValue, "FromUInt64", Long(-1, 4))));

		// Compare yields 1 for equal, even across float and long, 32 for less than, and 0 for
		// greater and for NaN.
		Assert.Equal(1, Interpreter.Read(Interpreter.Call(FloatValue, "Compare", Float(2), Long(2))));
		Assert.Equal(32, Interpreter.Read(Interpreter.Call(FloatValue, "Compare", Float(1.5f), Float(2))));
		Assert.Equal(0, Interpreter.Read(Interpreter.Call(FloatValue, "Compare", Float(3), Float(2))));
		Assert.Equal(0, Interpreter.Read(Interpreter.Call(FloatValue, "Compare", Float(float.NaN), Float(2))));

		Type boxedValue = Interpreter.Type("BoxedValue");
		object shared = new object();
		// CompareObjects gives 1 for the same reference, 32 for a null left against an object, and
		// 0 for the reverse and for two separately boxed 1s.
		Assert.Equal(1, Interpreter.Read(Interpreter.Call(boxedValue, "CompareObjects", Interpreter.New("BoxedValue", shared), Interpreter.New("BoxedValue", shared))));
		Assert.Equal(32, Interpreter.Read(Interpreter.Call(boxedValue, "CompareObjects", Interpreter.New("BoxedValue", new object[] { null }), Interpreter.New("BoxedValue", shared))));
		Assert.Equal(0, Interpreter.Read(Interpreter.Call(boxedValue, "CompareObjects", Interpreter.New("BoxedValue", shared), Interpreter.New("BoxedValue", new object[] { null }))));
		Assert.Equal(0, Interpreter.Read(Interpreter.Call(boxedValue, "CompareObjects", Interpreter.New("BoxedValue", 1), Interpreter.New("BoxedValue", 1))));

		Type value = Interpreter.Type("Value");
		// MatchesType accepts null for a reference type and a string for an interface it
		// implements, and rejects a boxed int for string.
		Assert.Equal(1, Interpreter.Read(Interpreter.Call(value, "MatchesType", Interpreter.New("BoxedValue", new object[] { null }), typeof(string))));
		Assert.Equal(1, Interpreter.Read(Interpreter.Call(value, "MatchesType", Interpreter.New("BoxedValue", "text"), typeof(IEnumerable))));
		Assert.Equal(0, Interpreter.Read(Interpreter.Call(value, "MatchesType", Interpreter.New("BoxedValue", 1), typeof(string))));
	}

	[Fact]
	public void WritesReachTheHolder()
	{
		FieldInfo x = typeof(Point).GetField("X");
		Box box = new Box();
		// The write goes into the Box instance itself.
		Interpreter.Call(Interpreter.New("BoxedValue", box), "SetFieldValue", typeof(Box).GetField("X"), 4);
		Assert.Equal(4, box.X);

		// GetValue hands out a copy of the struct: only the write-back changes the array.
		Point[] points = new Point[2];
		object element = Interpreter.New("ObjectWrapper", Interpreter.New("ArrayElementValue", points, 1));
		Interpreter.Call(element, "SetFieldValue", x, 9);
		Assert.Equal(9, points[1].X);
		Assert.Equal(9, Interpreter.Call(element, "GetFieldValue", x));

		byte[] bytes = new byte[1];
		object slot = Interpreter.New("ArrayElementValue", bytes, 0);
		// The int is converted to the byte element type; 300 is out of byte range and must throw
		// OverflowException.
		Interpreter.Call(slot, "SetObject", 5);
		Assert.Equal(5, bytes[0]);
		Assert.Throws<OverflowException>(() => Interpreter.Call(slot, "SetObject", 300));
		long[] longs = new long[1];
		// An int 7 widens into a long slot.
		Interpreter.Call(Interpreter.New("ArrayElementValue", longs, 0), "SetObject", 7);
		Assert.Equal(7L, longs[0]);
	}

	[Fact]
	public void BarrierWrapperPassesReadsAndWritesThrough()
	{
		object inner = Long(5);
		// VolatileValue forwards reads and writes to the wrapped LongValue, so a write through it
		// shows in inner, while Clone is refused with InvalidOperationException.
		object barrier = Interpreter.New("VolatileValue", inner);
		Assert.Equal(5L, Interpreter.Call(barrier, "AsInt64"));
		Interpreter.Call(barrier, "SetObject", 8);
		Assert.Equal(8L, Interpreter.Read(inner));
		Assert.Equal(8L, Interpreter.Read(barrier));
		Assert.Throws<InvalidOperationException>(() => Interpreter.Call(barrier, "Clone"));

		Box box = new Box();
		Interpreter.Call(Interpreter.New("VolatileValue", Interpreter.New("BoxedValue", box)), "SetFieldValue", typeof(Box).GetField("X"), 3);
		Assert.Equal(3, box.X);
	}

	[Fact]
	public void ArgumentBufferPinsUntilDisposed()
	{
		Point[] points = { new Point { X = 7, Y = 9 } };
		object buffer = Interpreter.New("ArgumentBuffer");
		// The returned address points at the pinned Point's data, as the field reads below show.
		IntPtr address = (IntPtr)Interpreter.Call(buffer, "PinObject", points);
		// A number where a struct's field is wanted is read as the struct's address.
		object pointer = Long(address.ToInt64());
		Assert.Equal(9, Interpreter.Call(pointer, "GetFieldValue", typeof(Point).GetField("Y")));
		// Setting a field through that address changes the struct in memory, and the number stays.
		Interpreter.Call(pointer, "SetFieldValue", typeof(Point).GetField("Y"), 5);
		Assert.Equal(5, points[0].Y);
		Assert.Equal(address.ToInt64(), Interpreter.Read(pointer));
		// A Box is rejected with ArgumentException; Dispose is then called twice, and the second
		// call must not throw.
		Assert.Throws<ArgumentException>(() => Interpreter.Call(buffer, "PinObject", new object[] { new Box() }));
		((IDisposable)buffer).Dispose();
		((IDisposable)buffer).Dispose();
	}

	[Fact]
	public void BlockInfoKeepsRecordsAndOrders()
	{
		object block = Interpreter.New("BlockInfo");
		// Kind, index and offset are stored and read back from the first record.
		Interpreter.Call(block, "AddRecord", (byte)2, 3, 40);
		object record = ((IList)Interpreter.Call(block, "GetRecords"))[0];
		Assert.Equal((byte)2, Interpreter.Call(record, "GetKind"));
		Assert.Equal(3, Interpreter.Call(record, "GetIndex"));
		Assert.Equal(40, Interpreter.Call(record, "GetOffset"));

		object other = Interpreter.New("BlockInfo");
		Interpreter.Set(block, "priority", 5);
		Interpreter.Set(other, "priority", 2);
		// CompareOrder against null returns 1; with priorities 5 and 2 it returns -1, and setting
		// the other's count to -1 turns that into 1.
		Assert.Equal(1, Interpreter.Call(block, "CompareOrder", new object[] { null }));
		Assert.Equal(-1, Interpreter.Call(block, "CompareOrder", other));
		Interpreter.Set(other, "count", -1);
		Assert.Equal(1, Interpreter.Call(block, "CompareOrder", other));
	}
}
