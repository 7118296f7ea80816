using System;
using System.Collections;
using System.Text.RegularExpressions;

namespace Norbenor.Transfer
{
	/// <summary> Represents the base File Location class. Subclasses of FileLocation define
	/// File locations with different security properties and access to storage
	/// systems.
	/// </summary>
	public abstract class FileLocation
	{
        /// <summary>
        /// Paths are stored as each subclass formats them. LocalFileLocation stores them already
        /// wrapped in quotes.
        /// </summary>
        internal ArrayList filePaths = new ArrayList();

		protected FileLocation()
		{}
		
		/// <summary> Adds a file path to the file list.
		/// 
		/// </summary>
		/// <param name="path">The file path to be added.
		/// 
		/// </param>
		public abstract void  addPath(System.String path);
		
		/// <summary> Wraps a path in double quotes as one argument of the ascp command line.
		/// Quotes inside it are escaped, and backslashes before a quote or at the end are doubled
		/// so that they stay plain backslashes.
		/// </summary>
		internal static System.String quote(System.String path)
		{
			System.String escaped = Regex.Replace(path, @"(\\*)""", @"$1$1\""");
			return "\"" + Regex.Replace(escaped, @"(\\+)$", "$1$1") + "\"";
		}
		
		
		/// <summary> Returns a File list of all the paths in the file location.
		/// 
		/// </summary>
		/// <returns> Returns the list of paths in this file location in the form of a
		/// the list of paths in this file location.
		/// 
		/// </returns>
		public ArrayList getPaths()
		{
			// This returns the live list, not a copy, so changes made by callers change this
			// location.
			return filePaths;
		}
		
		/// <summary> Verifies that the FileLocation is a valid one. A valid FileLocation should
        /// contain at least 1 file path.
        /// 
        /// </summary>
        internal abstract void  validate();
	}
}
