using System;
using System.Linq;
using System.Net.Http;
using System.Dynamic;

using NBitcoin;

namespace SelnoTro.WalletBackend
{
	/// <summary> Location and basic metadata for a block in the chain. </summary>
	class BlockPointer
	{
		/// <summary> The block's hash. </summary>
		public uint256		Hash		{ get; private set; }

		/// <summary> Distance from the genesis in blocks. </summary>
		public int			Height		{ get; private set; }

		/// <summary> Initializes a new BlockPointer to given coordinates. </summary>
		/// <param name="hash">The block's hash.</param>
		/// <param name="height">Distance from genesis in (unsigned) blocks.</param>
		public BlockPointer(uint height, uint256 hash)
		{
			// In the default unchecked context, heights above int.MaxValue wrap to negative
			// values.
			this.Height	= (int) height;
			this.Hash	= hash;
		}

		/// <summary> Initializes a new BlockPointer to given coordinates. </summary>
		/// <param name="height">Distance from genesis in (signed) blocks.</param>
		/// <param name="hash">The block's hash.</param>
		public BlockPointer(int height, uint256 hash)
		{
			this.Height	= height;
			this.Hash	= hash;
		}

		public override string ToString()
		{
			return string.Format("[{0}] {1}", Height, Hash);
		}

		public static bool operator ==(BlockPointer a, BlockPointer b)
		{
			if (object.ReferenceEquals(a, b)) return true;
			// object.Equals is used here because writing a == null would call this operator again
			// and recurse forever.
			if (object.Equals(a, null) || object.Equals(b, null)) return false;
			return a.Height == b.Height && a.Hash == b.Hash;
		}

		public static bool operator !=(BlockPointer a, BlockPointer b)
		{
			return !(a == b);
		}
		public override bool Equals(object obj)
		{
			return obj is BlockPointer && (BlockPointer) obj == this;
		}

		public override int GetHashCode()
		{
			// A null Hash contributes 0, so hashing never throws and stays consistent with
			// equality on Height and Hash.
			return Height.GetHashCode() ^ (Hash == null ? 0 : Hash.GetHashCode());
		}
	}
}
