/*
 * Checks that a directory can be written and read: it creates the directory if allowed, then
 * writes and reads back a throwaway file that is deleted on close. Any exception turns into false,
 * with its message in error.
 */
using System;
using System.IO;

namespace OrigoDB.Enterprise.Tools
{
	public class IoTools
	{
	    public static bool CheckDirectoryAccess(string directory, out string error, bool mustExist = false)
	    {
	        try
	        {
	            if (!Directory.Exists(directory))
	            {
	                // With mustExist, a missing directory fails instead of being created; the
	                // throw is caught below like any other error.
	                if(mustExist) 
	                    throw new NotSupportedException("Can't find path : " + directory);
	                Directory.CreateDirectory(directory);
	            }
	            var file = Path.Combine(directory, Guid.NewGuid().ToString());
	            using (var stream = new FileStream(file, FileMode.Create, FileAccess.ReadWrite,FileShare.None, 8192, FileOptions.DeleteOnClose))
	            {
	                var bytes = Guid.NewGuid().ToByteArray();
	                stream.Write(bytes, 0, bytes.Length);
	                stream.Position = 0;
	                stream.Read(bytes, 0, bytes.Length);
	            }
	        }
	        catch(Exception e)
	        {
	            error = e.Message;
	            return false;
	        }
	        error = string.Empty;
	        return true;
	    }
	}
}
