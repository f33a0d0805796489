/*
 * Checks that a readable, seekable, sector-aligned stream holds a GPT factory image of one of two
 * expected layouts. Each inspection reads the partition table, lets a layout type pick out the
 * named partitions, confirms that every partition ends inside the stream, and only then probes
 * partition contents: a two-byte filesystem signature and a provisioning marker at the partition
 * start. The probes restore the stream position. IsSingleSystemFactory turns format failures into
 * false instead of an exception.
 */
using System;
using System.IO;
using System.Text;

namespace NorreZa.Core;

public static class GptFactoryImageInspector
{
	/// <summary>
	/// Offset from the partition's start, not from the start of the image.
	/// </summary>
	private const int Ext4MagicRelativeOffset = 1080;

	public static GalvirenGptFactoryImage Inspect(Stream image)
	{
		ValidateImageStream(image);
		GptPartitionTable table = GptPartitionTable.Read(image, image.Length);
		GalvirenGptAbLayout layout = GalvirenGptAbLayout.Inspect(table);
		// Bounds are checked before any payload probe, so the probes below only seek to offsets
		// inside the stream.
		ValidatePartitionBounds(table, image.Length);
		ValidatePrivatePayloads(image, layout.Data, layout.Provision);
		return new GalvirenGptFactoryImage(image.Length, layout);
	}

	public static GalvirenGptSingleSystemFactoryImage InspectSingleSystem(Stream image)
	{
		ValidateImageStream(image);
		GptPartitionTable table = GptPartitionTable.Read(image, image.Length);
		GalvirenGptSingleSystemLayout layout = GalvirenGptSingleSystemLayout.Inspect(table);
		ValidatePartitionBounds(table, image.Length);
		ValidatePrivatePayloads(image, layout.Data, layout.Provision);
		if (!HasExt4Signature(image, layout.System))
		{
			throw new InvalidDataException("A single-system GPT factory image GALVIREN_SYSTEM partíciója nem ext4.");
		}
		return new GalvirenGptSingleSystemFactoryImage(image.Length, layout);
	}

	public static bool IsSingleSystemFactory(Stream image)
	{
		// A stream that cannot seek makes InspectSingleSystem throw InvalidDataException, which is
		// reported as false; no position is restored in that case.
		long position = image.CanSeek ? image.Position : 0;
		try
		{
			InspectSingleSystem(image);
			return true;
		}
		catch (Exception ex) when (ex is InvalidDataException || ex is EndOfStreamException || ex is IOException || ex is OverflowException)
		{
			return false;
		}
		finally
		{
			if (image.CanSeek)
			{
				image.Position = position;
			}
		}
	}

	private static void ValidateImageStream(Stream image)
	{
		if (!image.CanRead || !image.CanSeek)
		{
			throw new InvalidDataException("A GPT factory image nem olvasható vagy nem pozicionálható.");
		}
		// A zero-length image is rejected, as is any length that is not a whole number of sectors.
		if (image.Length <= 0 || image.Length % GptPartitionEntry.SectorSize != 0L)
		{
			throw new InvalidDataException("A GPT factory image mérete nem szektorigazított.");
		}
	}

	private static void ValidatePartitionBounds(GptPartitionTable table, long imageLength)
	{
		foreach (GptPartitionEntry partition in table.Partitions)
		{
			if (partition.EndBytes > imageLength)
			{
				throw new InvalidDataException("A factory image " + partition.Name + " partíciója túlnyúlik a képfájlon.");
			}
		}
	}

	private static void ValidatePrivatePayloads(Stream image, GptPartitionEntry data, GptPartitionEntry provision)
	{
		if (!HasExt4Signature(image, data))
		{
			throw new InvalidDataException("A GPT factory image GALVIREN_DATA partíciója nem ext4.");
		}
		if (!HasProvisioningMagic(image, provision))
		{
			throw new InvalidDataException("A GPT factory image GALVIREN_PROVISION vault markere hiányzik.");
		}
	}

	private static bool HasExt4Signature(Stream image, GptPartitionEntry partition)
	{
		// 1082 is the 1080-byte offset plus the two bytes read, so both bytes lie inside the
		// partition.
		if (partition.LengthBytes < 1082)
		{
			return false;
		}
		long position = image.Position;
		try
		{
			image.Position = partition.OffsetBytes + Ext4MagicRelativeOffset;
			// The && short-circuits, so the second byte is read only when the first one matches.
			return image.ReadByte() == 83 && image.ReadByte() == 239;
		}
		finally
		{
			image.Position = position;
		}
	}

	private static bool HasProvisioningMagic(Stream image, GptPartitionEntry partition)
	{
		// The marker's length comes from the ASCII bytes of ProvisioningEnvelope.Magic, and it
		// must appear at the partition's first byte.
		byte[] expected = Encoding.ASCII.GetBytes(ProvisioningEnvelope.Magic);
		if (partition.LengthBytes < expected.Length)
		{
			return false;
		}
		byte[] actual = new byte[expected.Length];
		long position = image.Position;
		try
		{
			image.Position = partition.OffsetBytes;
			int total = 0;
			// Read may return fewer bytes than requested, so the loop continues until the whole
			// marker is read; an early end of stream returns false instead of throwing.
			while (total < actual.Length)
			{
				int read = image.Read(actual, total, actual.Length - total);
				if (read == 0)
				{
					return false;
				}
				total += read;
			}
			return actual.AsSpan().SequenceEqual(expected);
		}
		finally
		{
			image.Position = position;
		}
	}
}
