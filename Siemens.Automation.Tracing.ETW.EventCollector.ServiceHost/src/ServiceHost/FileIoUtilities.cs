/*
 * Provides file-system helpers for the trace folder. One creates a folder and grants a given
 * well-known account full control over it; the other trims a folder's matching files to a total
 * size, keeping the newest.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Siemens.Automation.Tracing.ETW.EventCollector.ServiceHost
{
    internal static class FileIoUtilities
    {
        internal static void CreateDirectoryWithFullAccessControl(string directoryPath, WellKnownSidType sidToGrantAccess)
        {
            if (string.IsNullOrWhiteSpace(directoryPath)) throw new ArgumentNullException(nameof(directoryPath));

            DirectoryInfo directoryInfoWithAccessControl = Directory.CreateDirectory(directoryPath);
            DirectorySecurity directorySecurity = directoryInfoWithAccessControl.GetAccessControl();
            // The rule is inherited by subfolders and files, but NoPropagateInherit limits it to
            // the folder's direct children.
            directorySecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sidToGrantAccess, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
            directoryInfoWithAccessControl.SetAccessControl(directorySecurity);
        }

        internal static void DeleteOldFilesInDirectoryExceedingGivenSize(string directoryPath, string fileNameExtension, long maximumFileSize)
        {
            if (string.IsNullOrWhiteSpace(directoryPath)) throw new ArgumentNullException(nameof(directoryPath));
            if (string.IsNullOrWhiteSpace(fileNameExtension)) throw new ArgumentNullException(nameof(fileNameExtension));

            DirectoryInfo directoryInfo = new DirectoryInfo(directoryPath);
            long directorySize = 0;
            // Walks the files newest first, summing their lengths; once the running total passes
            // the limit, that file and every older one are deleted. With a 450 MB limit and files
            // of 200, 200 and 100 MB, the totals are 200, 400 and 500, so only the oldest is
            // deleted.
            foreach (FileInfo fileInfo in directoryInfo.GetFiles(fileNameExtension).OrderBy(t => t.LastWriteTime).Reverse())
            {
                directorySize += fileInfo.Length;
                if (directorySize > maximumFileSize)
                {
                    File.Delete(fileInfo.FullName);
                }
            }
        }
    }
}
