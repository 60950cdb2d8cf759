using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Runtime;
using System.Security;
using System.Net.NetworkInformation;
using System.Threading;
using Renci.SshNet;
using System.Text.RegularExpressions;
using System.ComponentModel;

namespace DeviceProvisionToolLibrary
{
    /// <summary>
    /// Runs an uploaded file or tar.gz archive on a device over SSH under a timeout. Each call has
    /// its own result, which stays -1 (failed) unless the worker finishes the run.
    /// </summary>
    public class LinuxExecuteFileUCO
    {
        public static LinuxResponse RunExecFileAsync(SCPParameter scpParameter, string filename, LinuxCommand newlinuxCommand)
        {
            LinuxResponse linuxResponse = new LinuxResponse { exit = -1 };
            using SshClient sshClient = new SshClient(scpParameter.ipv6Address, 22, scpParameter.username, scpParameter.password);

            sshClient.ConnectionInfo.Timeout = TimeSpan.FromSeconds(10.0);
            sshClient.Connect();
            using ShellStream shellStreamSSH = sshClient.CreateShellStream("vt-100", 80, 60, 800, 600, 65536);

            // Writes "sudo su" and then the password to an interactive shell. The commands below
            // use separate RunCommand channels, so they do not run inside this root shell.
            shellStreamSSH.WriteLine("sudo su");
            shellStreamSSH.WriteLine(scpParameter.password);


            // - ex: receive filename: sample.tar.gz, use regular expressions to filter out "sample"
            string tarGzPattern = @"[/a-zA-Z_0-9-.+=@]*\.tar\.gz$";
            // A name like "a/b.tar.gz" yields "a/b" as the folder.
            Regex regex = new Regex(tarGzPattern);

            // regex.Match(filename) ; filename = sample.tar.gz
            // match.value ==> sample.tar.gz
            Match match = regex.Match(filename);

            string tarPakcageFirstName = string.Empty; // tarPakcageFirstName = "sample"
            string fileNameAfterCompress = string.Empty;
                                         
            if (match.Success == true)
            {
                string packageName = match.Value; // sample.tar.gz
                string[] filter = packageName.Split(".tar.gz");
                tarPakcageFirstName = filter[0];  // sample
            }                                     

            fileNameAfterCompress = string.Empty;

            // while receive tar.gz file
            if (tarPakcageFirstName != string.Empty)
            {
                // now path = "home/selmeria"
                sshClient.RunCommand("mkdir " + ShellQuote(tarPakcageFirstName));
                sshClient.RunCommand("tar zxvf " + ShellQuote(filename) + " -C " + ShellQuote(tarPakcageFirstName));

                // create slash path 
                // example: sample/exec
                fileNameAfterCompress = tarPakcageFirstName + "/exec";
            }
            // while receive other file
            else
            {
                fileNameAfterCompress = filename;
            }


            
            BackgroundWorker backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += new DoWorkEventHandler(ExecuteFile_DoWork);
            backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ExecuteFile_RunWorkerCompleted);
            backgroundWorker.WorkerSupportsCancellation = true;
            List<Object> genericlist = new List<object>();
            genericlist.Add(fileNameAfterCompress);
            genericlist.Add(sshClient);
            genericlist.Add(scpParameter.password);
            genericlist.Add(newlinuxCommand);
            genericlist.Add(linuxResponse);
            
            backgroundWorker.RunWorkerAsync(genericlist);
            
            int j = 0;
            // Polls once a second; after timeout + 1 seconds it asks the worker to cancel. Nothing
            // in ExecuteFile_DoWork reads the cancellation flag, so the worker keeps running, on a
            // result that this call no longer returns.
            while (backgroundWorker.IsBusy)
            {
                Thread.Sleep(1000);
                j++;
                if (j > newlinuxCommand.timeout)
                {
                    backgroundWorker.CancelAsync();
                    break;
                }
            }

            if (backgroundWorker.IsBusy || linuxResponse.exit != 0)
            {
                // A timeout overrides any exit code with -100, which LinuxCommandUCO reports as a
                // timeout.
                if (j > newlinuxCommand.timeout)
                {
                    linuxResponse = new LinuxResponse { exit = -100 };
                }
                // failed
            }

            shellStreamSSH.Close();
            sshClient.Disconnect();

            return linuxResponse;

        }

        /// <summary>
        /// Wraps a value in single quotes for the shell, turning each embedded ' into '\'' so it
        /// stays one literal argument; null gives ''.
        /// </summary>
        private static string ShellQuote(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Makes the file executable and runs it with sudo, feeding the password on stdin. Any
        /// failure leaves exit at -1, and an exception whose text contains "Timeout" sets -100.
        /// </summary>
        private static LinuxResponse ExecuteFileAsync(string fileName, SshClient sshClient, string password, LinuxCommand newlinuxCommand, LinuxResponse linuxResponse)
        {
            //    fileName = "test.sh"
            sshClient.RunCommand("chmod +x " + ShellQuote(fileName));
            SshCommand response = sshClient.RunCommand("test -x " + ShellQuote(fileName));
            int testExitStatus = response.ExitStatus;

            linuxResponse.exit = -1;

            if (testExitStatus == 0)
            {
                try
                {
                    SshCommand cmd = sshClient.CreateCommand("echo -e " + ShellQuote(password) + " | sudo -S ./" + ShellQuote(fileName));

                    cmd.CommandTimeout = TimeSpan.FromSeconds(newlinuxCommand.timeout);

                    IAsyncResult ar = cmd.BeginExecute();
                    int j = 0;
                    // Waits up to timeout seconds. EndExecute then blocks until the command ends
                    // or CommandTimeout raises its timeout exception.
                    while (!ar.IsCompleted && j < newlinuxCommand.timeout)
                    {
                        Thread.Sleep(1000);
                        j++;
                    }
                    cmd.EndExecute(ar);

                    linuxResponse.exit = cmd.ExitStatus;
                    linuxResponse.responseString = cmd.Result;

                }
                catch (Exception exc)
                {
                    linuxResponse.exit = -1;
                    Setting.logger.LogEvent("exception: " + exc.ToString());
                    if (exc.ToString().Contains("Timeout"))
                    {
                        linuxResponse.exit = -100;
                    }
                }

                return linuxResponse;
            }
            else
                return linuxResponse;
        }

        /// <summary>
        /// Reads shell output up to the next "user@host:~# " or "~$ " prompt and returns the text
        /// between the echoed command and that prompt.
        /// </summary>
        private static string Expect(string fileName, ShellStream shellStreamSSH, LinuxCommand newlinuxCommand)
        {
            // This is need to compare root@selmeria:~ $
            Regex regex = new Regex(@"[a-zA-Z0-9_.-]*\@[a-zA-Z0-9_.-]*\:\~[#$] ", RegexOptions.Compiled);

            string runBashFile = "./" + fileName;
            string result = shellStreamSSH.Expect(regex, TimeSpan.FromSeconds(newlinuxCommand.timeout));

            string[] array = result.Split(
                 Environment.NewLine,
                 StringSplitOptions.None
            );
            // The null check comes after Split, so a timed-out Expect that returns null throws
            // NullReferenceException here before the timeout exception is reached.
            string lastOutputString = array[array.Length - 1];
            if (result == null)
            {
                throw new Exception(string.Format("Timeout {0}s", newlinuxCommand.timeout));
            }
            result = result.Contains(runBashFile) ? result.StringAfter(runBashFile) : result;

            result = result.StringBeforeLastRegEx(regex); //remove the second root@selmeria:~#
            result = result.Trim(); //trim whitespace

            var resultArray = result.Split('\n');

            // check the format of selmeria:~#
            // if true, means turn the new column
            if (resultArray.Length > 1 && lastOutputString.Contains("root"))
                result = result.Remove(result.LastIndexOf(Environment.NewLine));
            else
                result = string.Empty;

            return result;
        }

        /// <summary>
        /// Unpacks the list built in RunExecFileAsync, in the order file name, SSH client,
        /// password, command settings, the call's result, where the outcome is stored.
        /// </summary>
        public static void ExecuteFile_DoWork(object sender, DoWorkEventArgs e)
        {
            var genericlist = e.Argument as List<object>;

            string fileNameAfterCompress = (string)genericlist[0];
            SshClient sshClient = (SshClient)genericlist[1];
            string password = (string)genericlist[2];
            LinuxCommand newlinuxCommand = (LinuxCommand)genericlist[3];
            ExecuteFileAsync(fileNameAfterCompress, sshClient, password, newlinuxCommand, (LinuxResponse)genericlist[4]);
        }

        /// <summary>
        /// Raised when the worker ends, normally or by exception.
        /// </summary>
        public static void ExecuteFile_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Console.WriteLine("linux Done now...");
            Setting.logger.LogEvent("linux Done now...");
        }
    }

}
