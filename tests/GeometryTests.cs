/*
 * Reads the nomad geometry resource embedded in the plug-in assembly, checks that a damaged copy
 * is refused with an InvalidDataException naming the fault, and that an uncopyable donor leaves
 * its fitted fallback.
 */
using System.IO;
using HaldorWagonMod;
using Xunit;

namespace Tests;

public sealed class GeometryTests : HostTest
{
	private static byte[] Shipped()
	{
		using Stream stream = typeof(HaldorWagonPlugin).Assembly.GetManifestResourceStream("LoxWagon.NomadGeometry");
		using MemoryStream copy = new MemoryStream();
		stream.CopyTo(copy);
		return copy.ToArray();
	}

	private static NomadLayout Read(byte[] data) => NomadResource.ReadLayout(new BinaryReader(new MemoryStream(data)), NomadCargoProgression.Slots);

	[Theory]
	[InlineData(0, "signature")]
	[InlineData(4, "version")]
	[InlineData(-1, "truncated")]
	public void CorruptedCopyIsRefused(int at, string reason)
	{
		byte[] data = Shipped();
		// A negative offset cuts the data to 100 bytes; otherwise one byte at that offset is
		// flipped, at 0 for the signature and at 4 for the version.
		if (at < 0) System.Array.Resize(ref data, 100); else data[at] ^= 0x5A;
		Assert.Contains(reason, Assert.Throws<InvalidDataException>(() => Read(data)).Message);
	}

	[Fact]
	public void DonorThatCannotBeCopiedShowsItsFittedFallback()
	{
		Host.Start("LoxPelt");
		Assert.True(Logged("Nomad retained fitted fallback for PeltRoll"));
		Assert.True(Logged("Nomad cabin and interactions initialized."));
		Do("place nomad 0 0 0");
		Assert.Contains("PeltRollFitted", Do("parts PeltRoll"));
	}
}
