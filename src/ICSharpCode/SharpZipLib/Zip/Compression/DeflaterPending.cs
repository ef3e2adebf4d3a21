namespace ICSharpCode.SharpZipLib.Zip.Compression
{
	/// <summary>
	/// This is the DeflaterPending class which is used for
	/// pending output.
	/// </summary>
	public class DeflaterPending : PendingBuffer
	{
		/// <summary>
		/// The pending buffer is sized by DeflaterConstants.PENDING_BUF_SIZE.
		/// </summary>
		public DeflaterPending() : base(DeflaterConstants.PENDING_BUF_SIZE)
		{
		}
	}
}
