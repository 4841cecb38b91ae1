/*
 * Reads a text file from the working folder into a list of lines and reports the outcome as an
 * error code instead of throwing. ReadToEndAsync fills one FileAccessAsyncOutput: Error stays NONE
 * on success, and ReadStrings holds the lines in file order without their line endings.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace FileAccessLibrary
{
    public class FileAccessAsyncOutput
    {
        public FileAccess.Error Error { get; set; } = FileAccess.Error.NONE;
        public List<string> ReadStrings { get; set; } = new List<string>();
    }

    public static class FileAccess
    {
        public enum Error
        {
            NONE,
            FILE_NOT_FOUND,
            READ_FAILED
        }

        /// <summary>
        /// The working folder, against which file names are read.
        /// </summary>
        public static string CurrentDirectory => Directory.GetCurrentDirectory();

        /// <summary>
        /// Reads the whole file, one string a line as ReadLine gives them.
        /// </summary>
        public static async Task<FileAccessAsyncOutput> ReadToEndAsync(string fileName)
        {
            FileAccessAsyncOutput output = new FileAccessAsyncOutput();

            // A rooted fileName makes Path.Combine ignore CurrentDirectory, so an absolute path is
            // read as given.
            string path = Path.Combine(CurrentDirectory, fileName);

            if (!File.Exists(path))
            {
                // A missing file returns at once with an empty ReadStrings.
                output.Error = Error.FILE_NOT_FOUND;

                return output;
            }

            try
            {
                using (StreamReader reader = new StreamReader(path))
                {
                    string line;

                    while ((line = await reader.ReadLineAsync()) != null)
                        output.ReadStrings.Add(line);
                }
            }
            catch (System.Exception)
            {
                // Lines read before the failure stay in ReadStrings, so callers must check Error
                // before trusting the list.
                output.Error = Error.READ_FAILED;
            }

            return output;
        }
    }
}
