using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

internal static class SystemQueryHelper
{
	private const int QueryType = 72;

	private const int LengthSize = 4;

	public static ulong FeatureQuery(int reportLength)
	{
		return NativeQueryProvider.Ioc(3u, SystemQueryHelper.QueryType, 7, reportLength);
	}

	public static ulong LengthQuery
	{
		get
		{
			// The size argument matches a single uint length.
			return NativeQueryProvider.Ior(SystemQueryHelper.QueryType, 1, SystemQueryHelper.LengthSize);
		}
	}

	public static ulong BlockSizeQuery
	{
		get
		{
			// The encoded size comes from the marshaled layout of BufferBlock: a 4-byte Size plus
			// the 4096-byte Payload, 4100 bytes in all. Changing either field changes this request
			// code.
			return NativeQueryProvider.Ior(SystemQueryHelper.QueryType, 2, Marshal.SizeOf(typeof(SystemQueryHelper.BufferBlock)));
		}
	}

	public struct BufferBlock
	{
		public uint Size;

		public SystemQueryHelper.BufferBlock.FourKilobyteBuffer Payload;

		/// <summary>
		/// Every field is zeroed, so Size starts at 0.
		/// </summary>
		public static SystemQueryHelper.BufferBlock Empty()
		{
			return default(SystemQueryHelper.BufferBlock);
		}

		/// <summary>
		/// The explicit Size reserves 4096 bytes although only FirstByte is declared. FirstByte
		/// marks where the payload starts.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Size = 4096)]
		[UnsafeValueType]
		public struct FourKilobyteBuffer
		{
			public byte FirstByte;
		}
	}

	public struct PackedRecord
	{
		public uint Id;

		public short Major;

		public short Minor;
	}
}
