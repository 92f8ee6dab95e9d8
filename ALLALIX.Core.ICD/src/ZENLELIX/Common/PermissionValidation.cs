/*
 * Reports whether a directory path is usable, with a Unix check and a Windows check behind one
 * interface.
 */
using System.IO;
using Mono.Unix;
namespace ZENLELIX.Common
{
    public interface IValidatePermission
    {
        bool IsAccessAvailable(string path);
    }
    public class ValidateNonWindowsPermission : IValidatePermission
    {

        public bool IsAccessAvailable(string path)
        {
            // Checks only the owner's read and write bits, not group or other bits or who the
            // owner is.
            UnixFileSystemInfo unixFileInfo = new UnixDirectoryInfo(path);
            var filePermissions = unixFileInfo.FileAccessPermissions;
            if (filePermissions.HasFlag(FileAccessPermissions.UserRead)
                && filePermissions.HasFlag(FileAccessPermissions.UserWrite))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }

    public class ValidateWindowsPermission : IValidatePermission
    {
        public bool IsAccessAvailable(string path)
        {
            // Returns true whenever GetAccessControl returns; any exception it throws reaches the
            // caller instead of false.
            new DirectoryInfo(path).GetAccessControl();
            return true;

        }
    }
}
