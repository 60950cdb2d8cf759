/*
 * Static helpers that wrap System.IO for files and directories, save an uploaded form file, post a
 * file over HTTPS and read a drive's free space. Several of the file and directory helpers check
 * for existence first and do nothing when the path is absent. CopyDirectory, GetFilesPath and
 * ReadFile instead let the missing-path exception reach the caller. The class keeps no state of
 * its own. DownloadFile reports failures through Setting.logger and Setting.errorData instead of
 * throwing, and UploadFileToServer returns the HTTP status as an int.
 */
using System.Collections;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DeviceProvisionToolLibrary;
using Microsoft.AspNetCore.Http;
using Renci.SshNet;
using RestSharp;
using System.Net;

namespace DeviceProvisionToolLibrary
{
    public class FileController
    {
        /// <summary>
        /// Creates an empty file only when none exists, so existing content is kept. The stream
        /// that File.Create returns is closed at once to release the handle for later readers and
        /// writers.
        /// </summary>
        public static void CreateFile(string fileName){
            if(!System.IO.File.Exists(@fileName)){
                FileStream fileStream = System.IO.File.Create(@fileName);
                //close File
                fileStream.Close();
            }
        }

        /// <summary>
        /// Reads the whole file as text. Unlike the neighbouring helpers it does not check for
        /// existence first, so a missing file throws.
        /// </summary>
        public static string ReadFile(string fileName){
            return System.IO.File.ReadAllText(@fileName);
        }

        /// <summary>
        /// Deleting an absent file is a no-op.
        /// </summary>
        public static void DeleteFile(string fileName){
            if(System.IO.File.Exists(@fileName)){
                System.IO.File.Delete(@fileName);
            }
        }

        /// <summary>
        /// A missing source is silently skipped. If the destination already exists and overWrite is
        /// false, File.Copy throws IOException.
        /// </summary>
        public static void CopyFile(string sourceFileName, string destFileName, bool overWrite){
            if(System.IO.File.Exists(sourceFileName)){
                System.IO.File.Copy(sourceFileName, destFileName, overWrite);
            }
        }

        /// <summary>
        /// A missing source is a no-op. File.Move throws if a file already exists at the
        /// destination.
        /// </summary>
        public static void MoveFile(string sourceFileName, string destFileName){
            if(System.IO.File.Exists(sourceFileName)){
               System.IO.File.Move(sourceFileName, destFileName);
            }
        }
        public static void CreateDirectory(string path){
            if(!System.IO.Directory.Exists(path)){
                System.IO.Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// With recursive true the whole tree is removed together with its contents. Otherwise only
        /// an empty directory is deleted; a non-empty one is left in place with a console message
        /// and no exception.
        /// </summary>
        public static void DeleteDirectory(string path, bool recursive){
            if(System.IO.Directory.Exists(path)){
                if(recursive == true){
                    System.IO.Directory.Delete(path, true);
                }else if(!System.IO.Directory.EnumerateFileSystemEntries(path).Any()){
                    System.IO.Directory.Delete(path, false);
                }else{
                    Console.WriteLine("Please delete the files or sub directory first!");
                }
            }
        }

        /// <summary>
        /// Moves the directory with everything under it; nothing happens when the source does not
        /// exist.
        /// </summary>
        public static void MoveDirectory(string sourceDirName, string destDirName){
            if(System.IO.Directory.Exists(sourceDirName)){
                System.IO.Directory.Move(sourceDirName, destDirName);
            }
        }

        /// <summary>
        /// Copies the files of sourceDirName into destDirName, overwriting files of the same name,
        /// and recurses into subdirectories when copySubDirs is true. Example: A holding f.txt and
        /// S/g.txt, copied to B with copySubDirs true, gives B/f.txt and B/S/g.txt; with false it
        /// gives only B/f.txt.
        /// </summary>
        public static void CopyDirectory(string sourceDirName, string destDirName, bool copySubDirs){
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }

            // The subdirectory list is read before the destination is created, so a destination
            // created inside the source is not itself copied at this level.
            DirectoryInfo[] dirs = dir.GetDirectories();

            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.GetFullPath(Path.Combine(destDirName, file.Name));
                Console.WriteLine("Copy file to:"+temppath);
                file.CopyTo(temppath, true);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.GetFullPath(Path.Combine(destDirName, subdir.Name));
                    // Passes copySubDirs through unchanged, so the copy reaches the full depth of
                    // the tree.
                    CopyDirectory(subdir.FullName, temppath, copySubDirs);
                }
            }
        }

        /// <summary>
        /// Returns the top-level subdirectory paths, built from path as it was given, or an empty
        /// list when path does not exist.
        /// </summary>
        public static ArrayList GetDirectories(string path){
            ArrayList DirectoriesList = new ArrayList();
            if (System.IO.Directory.Exists(path))
            {
                DirectoriesList.AddRange(Directory.GetDirectories(path));
            }
            return DirectoriesList;
        }

        /// <summary>
        /// Same contract as GetDirectories, but for the files directly under path.
        /// </summary>
        public static ArrayList GetFiles(string path){
            ArrayList Files = new ArrayList();
            if (System.IO.Directory.Exists(path))
            {
                Files.AddRange(Directory.GetFiles(path));
            }
            return Files;
        }

        /// <summary>
        /// Unlike GetFiles, this searches every nested directory with the wildcard pattern in type
        /// (for example "*.json") and throws when path does not exist. The number of matches is
        /// also written to the console.
        /// </summary>
        public static ArrayList GetFilesPath(string path, string type)
        {
            var Files = new ArrayList();
            foreach (var item in Directory.EnumerateFiles(path, type, SearchOption.AllDirectories).Select(file => new { File = file }))
            {
                Files.Add(item.File);
            }
            Console.WriteLine("{0} {1} files found.", Files.Count, type);
            return Files;
        }

        /// <summary>
        /// Cuts off the file name plus one separator character. Example: "plans/a/b.json" has
        /// length 14 and name length 6, so 14-6-1=7 gives "plans/a". A bare "b.json" gives -1,
        /// which Math.Max clamps to 0 and so yields "". For "dir/" the name is empty, so the result
        /// is "dir".
        /// </summary>
        public static string GetFileDirectoryPath(string path)
        {
            var filepath = path;
            var fileName = Path.GetFileName(filepath);
            var desDirectoryPath = filepath.Substring(0, Math.Max(filepath.Length - fileName.Length - 1, 0));
            return desDirectoryPath;
        }

        /// <summary>
        /// Writes the uploaded form file into folderName. Any exception, such as a missing folder,
        /// is logged and stored in Setting.errorData rather than thrown.
        /// </summary>
        public static async Task DownloadFile(IFormFile file,string folderName)
        {
            try
            {
                // A null file is skipped without error. Path.GetFileName keeps only the name part
                // of the client-supplied file name, so the file lands directly in folderName.
                if (file != null)
                {
                    //getting file name
                    string filePath = Path.GetFullPath(Path.Combine(folderName, Path.GetFileName(file.FileName)));
                    // FileMode.Create overwrites a file of the same name already in folderName.
                    using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
                    {
                        System.Threading.Thread.Sleep(500);
                        //copy file to readable stream
                        await file.CopyToAsync(fileStream);
                        fileStream.Close(); 
                    } 
                }
            }
            catch (Exception ex)
            {
                // Setting.errorData is created together with its nested Error, so these fields can
                // be assigned without a null check. Callers must inspect them to learn that the
                // save failed.
                Setting.logger.LogEvent("Plan: Download file failed : {0}", ex);
                Setting.errorData.error.key = "DOWNLOAD_PLAN_UNKNOWN_ERROR";
                Setting.errorData.error.message = "Download Plan: Unknown Error";
                Setting.errorData.error.exception = ex.ToString();
            }
        }

        public static int UploadFileToServer(string ipAddress, string api, string fileName)
        {
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Certificates.Instance.GetCertificatesAutomatically();
            string serverUrl = string.Format("https://{0}", ipAddress);
            var restClient = new RestClient(serverUrl);
            var request = new RestRequest(api, Method.POST);
            request.RequestFormat = DataFormat.Json;
            request.Timeout = -1;
            request.AddHeader("Content-Type", "multipart/form-data");
            request.AddFile("file", fileName);
            IRestResponse response = restClient.Execute(request);
            string content = response.Content; //save for error message using
            return (int)response.StatusCode;
        }

        /// <summary>
        /// Returns whole gigabytes free on the drive whose Name equals str_HardDiskName exactly
        /// (such as "C:\" on Windows), or 0 when no drive matches. Integer division truncates:
        /// 5,500,000,000 free bytes / 1,073,741,824 = 5.12, returned as 5.
        /// </summary>
        public static long GetHardDiskFreeSpace(string str_HardDiskName)
        {
            long freeSpace = 0;
            DriveInfo[] drives = DriveInfo.GetDrives();
            foreach (DriveInfo drive in drives)
            {
                if (drive.Name == str_HardDiskName)
                {
                    freeSpace = (drive.TotalFreeSpace / 1073741824);// bytes to GB
                }
            }
            return freeSpace;
        }

    }
}
