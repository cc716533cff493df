/*
 * Computes the MD5 of a whole file as upper-case hex without separators, and rewraps argument and
 * access errors as UpdaterException. All callers share one MD5 instance, and a lock guards it
 * because download callbacks may hash files concurrently on pool threads.
 */
using System;
using System.Security.Cryptography;
using System.IO;
namespace Jalmenex.Updater
{
    public static class Hash
    {
        private static MD5 md5 = new MD5CryptoServiceProvider();

        public static string ComputeMD5Checksum(string path)
        {
            try
            {
                using (var fs = File.OpenRead(path))
                {
                    // The entire file is read into memory before it is hashed.
                    var fileData = new byte[fs.Length];
                    fs.Read(fileData, 0, (int)fs.Length);
                    byte[] checkSum;
                    lock (md5)
                        checkSum = md5.ComputeHash(fileData);
                    // BitConverter gives text such as "0A-1F"; removing the hyphens gives "0A1F".
                    return BitConverter.ToString(checkSum).Replace("-", String.Empty);
                }
            }
            catch (ArgumentException ex)
            {
                throw new UpdaterException(ex.Message, ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new UpdaterException(ex.Message, ex);
            }
        }

    }
}
