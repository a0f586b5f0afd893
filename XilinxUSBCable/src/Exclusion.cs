using System;
using System.Collections.Generic;
using System.IO;

namespace Utils.Exclusion
{
	/// <summary>
	/// Where an identifier is looked for
	/// </summary>
	public enum ExclusionKind
	{
		/// <summary>
		/// In every session of the machine
		/// </summary>
		AllGlobalNames
	}

	/// <summary>
	/// Tells whether another running process already holds an identifier
	/// </summary>
	public static class Exclusion
	{
		// The claims of this process, kept open until it ends.
		private static Dictionary<Guid, FileStream> claims = new Dictionary<Guid, FileStream>();

		/// <summary>
		/// Returns true when another running process holds the identifier; otherwise this process
		/// takes it and holds it while it runs
		/// </summary>
		/// <param name="id">The identifier</param>
		/// <param name="kind">Where the identifier is looked for</param>
		public static bool IsInstancePresent(Guid id, ExclusionKind kind)
		{
			lock(claims)
			{
				if(claims.ContainsKey(id))
				{
					return false;
				}

				// The claim is a lock on a file in the machine's temporary folder: a lock held by
				// another process is seen from any session, which a named mutex is not under Mono.
				string path = Path.Combine(Path.GetTempPath(), id.ToString("B") + ".lock");
				FileStream stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
				try
				{
					stream.Lock(0, 1);
				}
				catch(IOException)
				{
					stream.Close();
					return true;
				}
				claims.Add(id, stream);
				return false;
			}
		}
	}
}
