using System;
using System.IO;

namespace UserInstallRemover
{
    class Program
    {
        /// <summary>
        /// args[0] is the required app name; an optional args[1] of removesettings, in any case,
        /// also clears Roaming settings.
        /// </summary>
        static void Main(string[] args)
        {
            string appName = "MBX";
            if (args.Length > 0)
            {
                appName = args[0];
            }
            else
            {
                Console.WriteLine("Exiting: No app name provided");
                return;
            }

            Console.WriteLine("Checking for user installations of " + args[0]);

            // Every subfolder of c:\Users is treated as a profile; folders without an uninstaller
            // are skipped by the existence checks.
            foreach (var user_path in Directory.GetDirectories("c:\\Users"))
            {

                //MBX 1.x
                var app_previous_install_path = Path.Combine(user_path, "AppData\\Local\\");
                // The app name comes first, giving a relative path such as Foo\Update.exe that is
                // joined to AppData\Local below.
                var old_previous_install_uninstaller = Path.Combine(appName, "Update.exe");
                var old_previous_install_uninstaller_path = Path.Combine(app_previous_install_path, old_previous_install_uninstaller);
                if (File.Exists(old_previous_install_uninstaller_path))
                {
                    Console.WriteLine("Old user install found at " + old_previous_install_uninstaller_path);
                    var uninstaller_start_info = new System.Diagnostics.ProcessStartInfo();
                    uninstaller_start_info.FileName = old_previous_install_uninstaller_path;
                    uninstaller_start_info.Arguments = "--uninstall";
                    int uninstall_exit_code;
                    // ExitCode is read inside the using block because it cannot be read once the
                    // process object is disposed.
                    using (var uninstall_process = System.Diagnostics.Process.Start(uninstaller_start_info))
                    {
                        uninstall_process.WaitForExit();
                        uninstall_exit_code = uninstall_process.ExitCode;
                        Console.WriteLine("Uninstaller exit code: " + uninstall_exit_code);
                    }

                    // The install folder is deleted only after a zero exit code; any other code
                    // leaves its files in place.
                    if(uninstall_exit_code == 0)
                    {
                        //We could not find any errors for the uninstall statis, however all of
                        //the files are likely still there. Lets delete now.
                        //User Data will still be contained in C:\users\$USERNAME$\AppData\Roaming\MBX
                        try
                        {
                            // The uninstaller's parent is the install folder itself, for example
                            // AppData\Local\Foo for app name Foo, and it is deleted with
                            // everything in it.
                            Directory.Delete(Path.GetDirectoryName(old_previous_install_uninstaller_path), true);
                        }
                        catch (Exception ex)
                        {
                            //we failed to delete part of the install folder
                            Console.WriteLine("Failed to delete directory " + Path.GetDirectoryName(old_previous_install_uninstaller_path) + ": " + ex.Message);
                        }
                    }
                }

                //MBX 2.x (and above)
                var new_previous_install_directory = Path.Combine("Programs", appName);
                // For app name Foo this gives Programs\Foo\Uninstall Foo.exe under AppData\Local.
                var new_previous_install_uninstaller = Path.Combine(new_previous_install_directory, "Uninstall " + appName + ".exe");
                var new_previous_install_uninstaller_path = Path.Combine(app_previous_install_path, new_previous_install_uninstaller);
                if (File.Exists(new_previous_install_uninstaller_path))
                {
                    Console.WriteLine("New user install found at " + new_previous_install_uninstaller_path);
                    var uninstaller_start_info = new System.Diagnostics.ProcessStartInfo();
                    uninstaller_start_info.FileName = new_previous_install_uninstaller_path;
                    //Their NSIS Uninstaller uses /S to signify no UI, and _?= (last, unquoted) to run in place so that we wait for it to finish
                    uninstaller_start_info.Arguments = "/S _?=" + Path.GetDirectoryName(new_previous_install_uninstaller_path);
                    int uninstall_exit_code;
                    using (var uninstall_process = System.Diagnostics.Process.Start(uninstaller_start_info))
                    {
                        uninstall_process.WaitForExit();
                        uninstall_exit_code = uninstall_process.ExitCode;
                        Console.WriteLine("Uninstaller exit code: " + uninstall_exit_code);
                    }

                    if (uninstall_exit_code == 0)
                    {
                        //We could not find any errors for the uninstall statis, however all of
                        //the files are likely still there. Lets delete now.
                        //User Data will still be contained in C:\users\$USERNAME$\AppData\Roaming\MBX
                        try
                        {
                            Directory.Delete(Path.GetDirectoryName(new_previous_install_uninstaller_path), true);
                        }
                        catch (Exception ex)
                        {
                            //we failed to delete part of the install folder
                            Console.WriteLine("Failed to delete directory " + Path.GetDirectoryName(new_previous_install_uninstaller_path) + ": " + ex.Message);
                        }
                    }
                }

                //Remove old settings if requested

                if((args.Length > 1) && (args[1].ToLower() == "removesettings")){
                    var appdata_path = Path.Combine(Path.Combine(user_path, "AppData\\Roaming"), appName);
                    var appdata_storage_path = Path.Combine(appdata_path, "storage");

                    // The settings folder is cleared only when it also holds a storage subfolder,
                    // so a same-named Roaming folder without one is left alone.
                    if(Directory.Exists(appdata_path) && Directory.Exists(appdata_storage_path))
                    {
                        // The path is known to exist here, so CreateDirectory creates nothing and
                        // only supplies a DirectoryInfo for enumeration.
                        var directory_info = Directory.CreateDirectory(appdata_path);
                        foreach (FileInfo file in directory_info.GetFiles())
                        {
                            // Each delete has its own try so one locked file does not stop the
                            // rest.
                            try
                            {
                                // Only top-level files are checked here and log.log is always
                                // kept; it is the only item that survives the cleanup.
                                if (file.Name != "log.log")
                                {
                                    file.Delete();
                                }
                                
                            }
                            catch(Exception ex)
                            {
                                //we failed to delete part of the username folder
                                Console.WriteLine("Failed to delete file " + file.FullName + ": " + ex.Message);
                            }
                        }
                        // Every subfolder, including storage, is removed recursively.
                        foreach (DirectoryInfo directory in directory_info.GetDirectories())
                        {
                            try
                            {
                                directory.Delete(true);
                            }
                            catch (Exception ex)
                            {
                                //we failed to delete part of the username folder
                                Console.WriteLine("Failed to delete directory " + directory.FullName + ": " + ex.Message);
                            }
                        }
                    }
                    
                    
                }
            }
            

            Console.WriteLine("Done");
        }
    }
}
