using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DecoderTests
{
	[Fact]
	public void LzWindowCopiesMatchesWrapsAndFlushesOnDetach()
	{
		LzWindow window = new LzWindow();
		window.Resize(4);
		MemoryStream stream = new MemoryStream();
		window.Attach(stream, false);
		window.PutByte(1);
		window.PutByte(2);
		// Distance 1 reaches back two bytes; length 3 repeats 1, 2, 1 and wraps the window of 4.
		window.CopyMatch(1, 3);
		Assert.Equal(1, window.GetByteAt(0));
		Assert.Equal(2, window.GetByteAt(1));
		window.PutByte(9);
		window.Detach();
		Assert.Equal(new byte[] { 1, 2, 1, 2, 1, 9 }, stream.ToArray());
	}

	[Fact]
	public void BitDecoderDecodesBitsAndShiftsInBytes()
	{
		RangeDecoder decoder = new RangeDecoder();
		decoder.Range = 0x01000000u;
		decoder.Code = 0x00C00000u;
		decoder.Stream = new MemoryStream(new byte[] { 0x80 });
		BitDecoder bit = new BitDecoder();
		bit.Reset();
		// Bound (2^24 >> 11) * 1024 = 0x800000 is not above the code: a 1, leaving range 0x800000
		// and code 0x400000; the range is below 2^24, so the byte 0x80 is shifted in.
		Assert.Equal(1u, bit.DecodeBit(decoder));
		Assert.Equal(0x80000000u, decoder.Range);
		Assert.Equal(0x40000080u, decoder.Code);
		// Probability 1024 - 32 = 992: bound 0x100000 * 992 = 0x3E000000, again a 1.
		Assert.Equal(1u, bit.DecodeBit(decoder));
		Assert.Equal(0x42000000u, decoder.Range);
		Assert.Equal(0x02000080u, decoder.Code);
		// Probability 992 - 31 = 961: bound 0x8400 * 961 = 0x1EF84000 is above the code, a 0.
		Assert.Equal(0u, bit.DecodeBit(decoder));
		Assert.Equal(0x1EF84000u, decoder.Range);
		Assert.Equal(0x02000080u, decoder.Code);
	}

	[Fact]
	public void LzmaStateStepsAndGroupsLengths()
	{
		LzmaState.State state = new LzmaState.State();
		state.Reset();
		state.SetAfterMatch();
		Assert.Equal(7u, state.Value);
		Assert.False(state.IsLiteral());
		state.SetAfterShortRep();
		Assert.Equal(11u, state.Value);
		state.UpdateAfterLiteral();
		Assert.Equal(5u, state.Value);
		state.SetAfterLongRep();
		Assert.Equal(8u, state.Value);
		state.UpdateAfterLiteral();
		state.UpdateAfterLiteral();
		Assert.Equal(2u, state.Value);
		state.UpdateAfterLiteral();
		Assert.Equal(0u, state.Value);
		Assert.True(state.IsLiteral());
		Assert.Equal(3u, LzmaState.ToStateGroup(0));
		Assert.Equal(3u, LzmaState.ToStateGroup(1));
		Assert.Equal(0u, LzmaState.ToStateGroup(2));
		Assert.Equal(3u, LzmaState.ToStateGroup(5));
		Assert.Equal(3u, LzmaState.ToStateGroup(6));
	}

	[Fact]
	public void MixerGivesEqualInputsDifferentResults()
	{
		Mixer mixer = new Mixer();
		// 2033080470 is 0x792E5896: the first output is the state itself, and the next state is
		// that rotated left by 7 (0x972C4B3C) XOR the output, 0xEE0213AA.
		Assert.Equal(0x792E5896u, mixer.Mix(0));
		Assert.Equal(0xEE0213AAu, mixer.Mix(0));
	}
}
