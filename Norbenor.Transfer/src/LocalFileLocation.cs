using System;

namespace Norbenor.Transfer
{
	/// <summary> Represents a File Location on the local machine. e.g. C:\user\data\mydata
	/// 
	/// </summary>
	public class LocalFileLocation : FileLocation
	{
		/// <summary> Adds a file path to the list of file locations.
		/// 
		/// </summary>
		/// <param name="filePath">The file path to be added.
		/// </param>
		override public void  addPath(System.String filePath)
		{
			// The path is wrapped in double quotes so that a path containing spaces stays one
			// argument on the ascp command line.
			filePaths.Add(quote(filePath));
		}
		
		/// <summary>
		/// Local locations accept any content, even no paths at all.
		/// </summary>
		internal override void validate()
		{
		}
	}
}
