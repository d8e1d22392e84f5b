#region Namespace

using System.IO;

using CalteZa.Common;

#endregion

namespace CalteZa.Gde
{
   public sealed class CacheManager
   {
      #region Public Functions
		
		//---------------------------------------------------------------------
		public static void BuildCache ( string libraryDir, string cacheDir, bool forceOverwrite )
		//---------------------------------------------------------------------
      {
			// A missing library folder leaves the cache untouched.
			if ( !Directory.Exists ( libraryDir ) )
				return;
			
			foreach ( string file in Directory.GetFiles ( libraryDir ) )
         {
				// The comparison is ordinal and case-sensitive, so ".ZIP" files are skipped.
				if ( Path.GetExtension ( file ) == ".zip" )
            {
					string expandedDir = Path.Combine ( cacheDir, Path.GetFileNameWithoutExtension ( file ) );
					// Rebuilds when forced, when no expanded folder exists, or when the zip was
					// written after that folder was created. Folder creation time is used, so
					// rewriting files inside the folder does not prevent re-expansion.
					if ( forceOverwrite || !Directory.Exists ( expandedDir ) || File.GetLastWriteTime ( file ) > Directory.GetCreationTime ( expandedDir ) )
               {
						SDS_Debug.Print ( "Expanding Component {0} to {1}", file, cacheDir );
						SDS_FileUtils.ExtractZipToDir ( file, cacheDir );
               }
            }
         }
      }
      #endregion
   }
}
