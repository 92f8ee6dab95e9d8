/*
 * Provides string hashing helpers and file operations that retry instead of throwing. Each file
 * operation reads its attempt limit from "MaxFileActionAttempts" in the ICD section, defaulting to
 * 5. It runs the operation, logs a failure and usually waits one second before the next attempt,
 * and stops at the first success. Failure comes back as a false or null result. The
 * directory-and-name overloads of WriteToFile and ReadFromFile join the two parts and call the
 * full-path versions. IsAccessAvailable and ValidateNCPLFolderPermissions probe a folder by
 * creating, using and deleting a temporary file.
 */
using QuariVio.Common;

using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ALLALIX.Core.ICD
{
    public static class ExtensionMethods
    {
        public static bool IsNullOrWhiteSpace(this string value) { return string.IsNullOrWhiteSpace(value); }

        /// <summary>
        /// Hashes the UTF-8 bytes of the text with SHA-256. BitConverter renders the 32-byte digest
        /// as "A1-B2-…", and removing the dashes leaves 64 uppercase hex characters. A null string
        /// makes GetBytes throw ArgumentNullException.
        /// </summary>
        public static string CalculateSHA256Hash(this string content)
        {
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(content))).Replace("-", "");
            }
        }

        /// <summary>
        /// Uses the same uppercase, dash-free format as CalculateSHA256Hash, so { 0x0A, 0xFF }
        /// becomes "0AFF".
        /// </summary>
        public static string ByteArrayToString(byte[] arrayContent)
        {
            return BitConverter.ToString(arrayContent).Replace("-", "");
        }
    }
    public static class FileActions
    {
        /// <summary>
        /// Code page 850 is taken straight from CodePagesEncodingProvider. WriteToFile uses it when
        /// the caller passes a null encoding.
        /// </summary>
        public static Encoding Encoding850 = System.Text.CodePagesEncodingProvider.Instance.GetEncoding(850);
        public static bool WriteToFile(string fileContent, string fileDirectory, string fileName, Encoding encoding)
        {
            var fullFilePath = Path.Combine(fileDirectory, fileName);
            return WriteToFile(fileContent, fullFilePath, encoding);
        }

        public static bool WriteToFile(string fileContent, string fullFilePath, Encoding encoding)
        {
            encoding = encoding ?? Encoding850;
            // A setting that is not numeric makes int.Parse throw out of the method. A value of 0
            // or less skips the loop, so the method returns false without trying.
            int maxAttempts = int.Parse(ICDConfigurationManager.GetValueFromSection("ICD", "MaxFileActionAttempts") ?? "5");
            bool success = false;
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    // WriteAllText creates the file or replaces its whole content.
                    File.WriteAllText(fullFilePath, fileContent, encoding);
                    success = true;
                    ZENLELIXLoggerManager.Logger.Debug($"Attempt: {attempt} - File: {fullFilePath} written.");
                    break;
                }
                catch (Exception ex)
                {
                    ZENLELIXLoggerManager.Logger.Warn($"Attempt: {attempt} - Exception occurred writing file: {fullFilePath}, will be retried in 1 second. Message: {ex.Message}", ex);
                    Thread.Sleep(1000);
                    continue;
                }
            }
            return success;
        }

        public static string ReadFromFile(string fileDirectory, string fileName, Encoding encoding)
        {
            return ReadFromFile(Path.Combine(fileDirectory, fileName), encoding);
        }

        /// <summary>
        /// A null encoding means UTF-8 here, while WriteToFile's null default is code page 850.
        /// </summary>
        public static string ReadFromFile(string fullFilePath, Encoding encoding)
        {
            encoding = encoding ?? Encoding.UTF8;
            int maxAttempts = int.Parse(ICDConfigurationManager.GetValueFromSection("ICD", "MaxFileActionAttempts") ?? "5");
            string returnValue = null;
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    returnValue = File.ReadAllText(fullFilePath, encoding);
                    ZENLELIXLoggerManager.Logger.Debug($"Attempt: {attempt} - File: {fullFilePath} file read.");
                    // Blank content counts as a failed read and is retried after one second. If
                    // every attempt reads blank text, that blank text is returned rather than
                    // null, because returnValue is set before the throw.
                    if (returnValue.IsNullOrWhiteSpace())
                    {
                        throw new FileContentEmptyException("File contained no contents");
                    }
                }
                catch (FileNotFoundException ex)
                {
                    // A missing file is not retried: control falls through to the break and the
                    // method returns null.
                    ZENLELIXLoggerManager.Logger.Warn($"Attempt: {attempt}, Message: {ex.Message}", ex);
                }
                catch (FileContentEmptyException ex)
                {
                    ZENLELIXLoggerManager.Logger.Debug($"Attempt: {attempt} - File: {fullFilePath}, Content was empty. Will be retried in 1 second. Message: {ex.Message}", ex);
                    Thread.Sleep(1000);
                    continue;
                }
                catch (Exception ex)
                {
                    ZENLELIXLoggerManager.Logger.Warn($"Attempt: {attempt} - Exception occurred reading file: {fullFilePath}, Will be retried in 1 second. Message: {ex.Message}", ex);
                    Thread.Sleep(1000);
                    continue;
                }
                // This break is reached only after a non-blank read or a FileNotFoundException.
                break;
            }
            return returnValue;
        }

        /// <summary>
        /// With overwrite false and an existing destination, File.Copy throws on every attempt, so
        /// the method returns false after about maxAttempts seconds.
        /// </summary>
        public static bool CopyFile(string sourceFileName, string destFileName, bool overwrite)
        {
            int maxAttempts = int.Parse(ICDConfigurationManager.GetValueFromSection("ICD", "MaxFileActionAttempts") ?? "5");
            bool success = false;
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    File.Copy(sourceFileName, destFileName, overwrite);
                    success = true;
                    ZENLELIXLoggerManager.Logger.Debug($"Attempt: {attempt} - Source File: {sourceFileName} copied successfully to Destination File: {destFileName}");
                }
                catch (Exception ex)
                {
                    ZENLELIXLoggerManager.Logger.Warn($"Attempt: {attempt} - Exception occurred copying Source File: {sourceFileName} to Destination File: {destFileName}, Will be retried in 1 second. Message: {ex.Message}", ex);
                    Thread.Sleep(1000);
                    continue;
                }
                break;
            }
            return success;
        }

        /// <summary>
        /// File.Delete does not throw for an absent file in an existing directory, so such a call
        /// counts as success on the first attempt.
        /// </summary>
        public static bool DeleteFile(string filePath)
        {
            int maxAttempts = int.Parse(ICDConfigurationManager.GetValueFromSection("ICD", "MaxFileActionAttempts") ?? "5");
            bool success = false;
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    File.Delete(filePath);
                    success = true;
                    ZENLELIXLoggerManager.Logger.Debug($"Attempt: {attempt} - File: {filePath} Deleted successfully.");
                }
                catch (Exception ex)
                {
                    ZENLELIXLoggerManager.Logger.Warn($"Attempt: {attempt} - Exception occurred deleting file: {filePath}, Will be retried in 1 second. Message: {ex.Message}", ex);
                    Thread.Sleep(1000);
                    continue;
                }
                break;
            }
            return success;
        }

        public static bool RenameFile(string currentFileName, string newFileName)
        {
            int maxAttempts = int.Parse(ICDConfigurationManager.GetValueFromSection("ICD", "MaxFileActionAttempts") ?? "5");
            bool success = false;
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    // MoveTo without overwrite throws when the target exists. An existing target
                    // is therefore overwritten by a copy, and the source is then deleted. If only
                    // the delete fails, the next attempt copies again from the source, which is
                    // still present.
                    if (File.Exists(newFileName))
                    {
                        File.Copy(currentFileName, newFileName, true);
                        File.Delete(currentFileName);
                    }
                    else
                    {
                        new FileInfo(currentFileName).MoveTo(newFileName);
                    }

                    success = true;
                    ZENLELIXLoggerManager.Logger.Debug($"Attempt: {attempt} - File: {currentFileName} Renamed to: {newFileName} successfully.");
                }
                catch (Exception ex)
                {
                    ZENLELIXLoggerManager.Logger.Warn($"Attempt: {attempt} - Exception occurred renaming a file: {currentFileName} to: {newFileName}, Will be retried in 1 second. Message: {ex.Message}", ex);
                    Thread.Sleep(1000);
                    continue;
                }
                break;
            }
            return success;
        }

        public static string GetCombinedPath(string path1, string path2)
        {
            // Only non-Windows platforms get separators normalised. There, "a\b" combined with "c"
            // becomes "a/b/c".
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return Path.Combine(path1, path2);
            }
            return Path.Combine(path1, path2).Replace(@"\", @"/");
        }

        /// <summary>
        /// Returns true only when a new file can be created, written and deleted in an existing
        /// directory. A blank path, a missing directory or any exception logs an error and returns
        /// false.
        /// </summary>
        public static bool IsAccessAvailable(string path)
        {
            string testFilePath = null;

            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    ZENLELIXLoggerManager.Logger.Error("Access to " + path + " is unavailable. " + "Path is null or empty.");
                    return false;
                }

                if (!Directory.Exists(path))
                {
                    ZENLELIXLoggerManager.Logger.Error("Access to " + path + " is unavailable. " + "Path does not exist.");
                    return false;
                }

                // A GUID in "N" format makes the probe name unique. FileMode.CreateNew fails
                // rather than overwrite a file that already exists.
                testFilePath = Path.Combine(path, ".write_test_" + Guid.NewGuid().ToString("N") + ".tmp");

                using (var fs = new FileStream(testFilePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    var data = new byte[] { 1 };
                    fs.Write(data, 0, data.Length);
                }

                File.Delete(testFilePath);
                return true;
            }
            catch (Exception ex)
            {
                ZENLELIXLoggerManager.Logger.Error(
                    $"Access to {path} is unavailable. " +
                    $"Exception type: {ex.GetType()}, Message: {ex.Message}",
                    ex);

                // Cleanup is best effort: a failure here is ignored so that the method still
                // returns false.
                try
                {
                    if (!string.IsNullOrWhiteSpace(testFilePath) && File.Exists(testFilePath))
                    {
                        File.Delete(testFilePath);
                    }
                }
                catch
                {
                }

                return false;
            }
        }

        /// <summary>
        /// Writes, reads back and deletes a small text file next to the configured NCPL path,
        /// logging each step that succeeds at Debug level. Content that reads back differently logs
        /// nothing. Any exception is logged with error code 3012 and not rethrown.
        /// </summary>
        public static void ValidateNCPLFolderPermissions()
        {
            try
            {
                var ncplFilePath = ICDConfigurationManager.GetValueFromSection("ICD", "NCPLFilePath");
                var testFile = FileActions.GetCombinedPath(Path.GetDirectoryName(ncplFilePath), "test.tmp");
                var tempFileContent = "Temp file content";
                var tempFilePath = FileActions.GetCombinedPath(ncplFilePath, testFile);
                File.WriteAllText(tempFilePath, tempFileContent);
                ZENLELIXLoggerManager.Logger.Debug($"The ICD has write permissions for the NCPL folder");
                var readContent = File.ReadAllText(tempFilePath);
                if (readContent == tempFileContent)
                {
                    ZENLELIXLoggerManager.Logger.Debug($"The ICD has read permissions for the NCPL folder, Content read as it was written.");
                }
                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                    ZENLELIXLoggerManager.Logger.Debug($"The ICD has delete permissions for the NCPL folder");
                }
            }
            catch (Exception ex)
            {
                ZENLELIXLoggerManager.Logger.Error($"Exception occurred checking NCPL folder permissions. Error code - 3012 Message: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Strips the leading dot: "report.txt" gives "txt", and a file without an extension gives
        /// an empty string.
        /// </summary>
        public static string GetFileExtension(this FileInfo fileInfo) { return fileInfo.Extension.TrimStart('.'); }

        public static string GetFileNameWithoutExtension(this FileInfo fileInfo) { return Path.GetFileNameWithoutExtension(fileInfo.FullName); }

        /// <summary>
        /// ReadFromFile throws this exception itself so that blank content follows its retry
        /// branch.
        /// </summary>
        private class FileContentEmptyException : Exception
        {
            public FileContentEmptyException() { }

            public FileContentEmptyException(string message)
                : base(message)
            {
            }
        }
    }
}
