using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Alrinor.Setup.Clm.Mba.ViewModel
{
	internal static class Validation
	{
		#region Public methods

		/// <summary>
		/// Checks if the specified string is a valid, rooted and full Windows path.
		/// </summary>
		/// <param name="path">The path to verify.</param>
		/// <returns>True if valid, false otherwise.</returns>
		public static bool IsPathValid(string path)
		{
			if(string.IsNullOrEmpty(path))
				return false;

			// Anything over 255 characters is rejected before any splitting.
			if(path.Length > 255)
				return false;

			// Path should be a drive plus a list of directory
			string[] directories = path.Split(Path.DirectorySeparatorChar);
			// A bare drive such as "C:" yields one item and is rejected, while "C:\" yields "C:"
			// and an empty item.
			if(directories.Length < 2)
				return false;

			// First item is drive and should match pattern "<letter>:"
			if(!Regex.IsMatch(directories[0], @"^([a-z]\:)$", RegexOptions.IgnoreCase))
				return false;

			int directoryPathLength = directories.Length;

			// Last item may be a file, or also empty if path ends with (back)slash
			if(String.IsNullOrEmpty(directories[directoryPathLength - 1]))
				--directoryPathLength;

			for(int count = 1; count <  directoryPathLength; ++count)
			{
				// A directory name may neither be empty, nor be whitespace only
				if(string.IsNullOrWhiteSpace(directories[count]))
					return false;

				// Back referencing (".." and ".") is not allowed
				if(directories[count] == ".." || directories[count] == ".")
					return false;

				// Directory names must not contain any invalid file name char
				if(directories[count].IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
					return false;

				// Directory names must not have any leading/trailing whitespace
				if(directories[count].Trim() != directories[count])
					return false;
			}

			// Any drive that is not fixed fails, as do removable and network drives. Errors while
			// listing drives count as invalid.
			try
			{
				// At last, path must (semantically) point to a drive that exists
				return DriveInfo.GetDrives().Any(driveInfo =>
					driveInfo.DriveType == DriveType.Fixed &&
					path.StartsWith(driveInfo.Name, StringComparison.OrdinalIgnoreCase));
			}
			catch(IOException) { }
			catch(UnauthorizedAccessException) { }

			return false;
		}

		#endregion
	}
}
