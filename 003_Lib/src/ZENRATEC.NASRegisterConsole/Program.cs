/*
 * Provides a command-line front end for registering and managing NAS entries, dispatching on the
 * first argument to add, list, remove, modify, search, help, start or stop. Before dispatching it
 * requires at least one argument and an administrator account, then loads two lists through
 * NasUtil: nasList from the full store and authNASList from the second store. The add, remove and
 * modify branches change these in-memory lists and then write each back with the matching Save
 * method, so the two stores are only touched by those save calls. The search branch broadcasts a
 * request packet and prints every reply, and start and stop pass straight to NasUtil. Every exit
 * path returns 0, so outcomes show only in the console text.
 */
using System;
using ZENRATEC.NASInfo;
using System.Collections.Generic;

namespace ZENRATEC.NASRegisterConsole
{
    /// <summary>
    /// Holds only the Main entry point; all NAS access, persistence and network work is delegated
    /// to one NasUtil instance created there.
    /// </summary>
    class Program
    {
        //Main function
        static int Main(string[] args)
        {
            // Reused to hold the index returned by CheckNASConfigList, where a negative value
            // means the IP was not found; it is never returned from Main.
            int returnValue = -1;
            NasUtil nasUtil = new NasUtil();

            // This runs before the administrator check, so a bare call prints the hint even for
            // non-admin users, while "h" itself still needs admin because dispatch comes later.
            if (args.Length == 0)
            {
                Console.WriteLine("Please using \"h\" to get information");
                return 0;
            }
            
            if (nasUtil.IsUserAdministrator() == false)
            {
                Console.WriteLine("Plaese using Administrator account");
                return 0;
            }

            // The no-op EmptyFunction is set as the showNasInfo callback before any list is
            // loaded.
            nasUtil.showNasInfo = nasUtil.EmptyFunction;
            nasUtil.nasList = new List<NasUtil.Nas>();
            string opCode = args[0];

            // checkXML holds the result of loading the full list only; the second load's result is
            // ignored, and this same flag also gates clearing authNASList below.
            bool checkXML = nasUtil.GetNasFromNasInfoListAll(nasUtil.nasList);
            if (checkXML == false || nasUtil.nasList.Count == 0)
            {
                // Clearing on a failed load makes the later branches start from an empty list, so
                // an unreadable store is treated as having no registrations.
                nasUtil.nasList.Clear();
            }
            
            nasUtil.authNASList = new List<NasUtil.Nas>();
            nasUtil.GetNasFromNasInfoList(nasUtil.authNASList);
            
            // Because checkXML comes from the first load, a failure there also empties authNASList
            // even when the second load filled it.
            if (checkXML == false || nasUtil.authNASList.Count == 0)
            {
                nasUtil.authNASList.Clear();

            }
            // Add: parse options into a new entry, authenticate against the device, check its
            // service port, read system info, then append the entry to both lists and save both
            // stores.
            if (opCode == "a")
            {
                returnValue = -1;
                NasUtil.Nas nas = new NasUtil.Nas();

                // An "a" with no options stops here rather than trying to reach a device with only
                // default values.
                if (args.Length <= 1)
                {
                    Console.WriteLine("Please use \"h\" to get help");
                    return 0;
                }

                int i = 1;
                for (i = 1; i < args.Length; i++)
                {
                    if (args[i] == "-ip")
                    {
                        if (i + 1 >= args.Length)
                        {
                            Console.WriteLine("Please set value");
                            return 0;
                        }
                        // A value starting with '-' is taken as a missing value followed by
                        // another flag; this also rejects negative numbers such as "-1".
                        if (args[i + 1][0] == '-')
                        {
                            Console.WriteLine("Formate not corrected");
                            return 0;
                        }
                        i++;
                        if (nasUtil.IsValidIP(args[i]) == false)
                        {
                            Console.WriteLine(Global.errorIPFormat);
                            return 0;
                        }
                        nas.MasterIP = args[i];
                        // A non-negative index means the IP is already in nasList, so adding is
                        // refused instead of creating a second entry for the same address.
                        returnValue = nasUtil.CheckNASConfigList(nasUtil.nasList, nas.MasterIP);
                        if (returnValue >= 0)
                        {
                            Console.WriteLine("NAS IP exist, can't Add");
                            return 0;
                        }
                    }
                    else if (args[i] == "-u")
                    {
                        if (i + 1 >= args.Length)
                        {
                            Console.WriteLine("Please set value");
                            return 0;
                        }
                        if (args[i + 1][0] == '-')
                        {
                            Console.WriteLine("Formate not corrected");
                            return 0;
                        }
                        i++;
                        nas.Username = args[i];

                    }
                    else if (args[i] == "-pwd")
                    {
                        if (i + 1 >= args.Length)
                        {
                            Console.WriteLine("Please set value");
                            return 0;
                        }
                        if (args[i + 1][0] == '-')
                        {
                            Console.WriteLine("Formate not corrected");
                            return 0;
                        }
                        i++;
                        nas.Password = args[i];
                    }
                    else if (args[i] == "-p")
                    {
                        if (i + 1 >= args.Length)
                        {
                            Console.WriteLine("Please set value");
                            return 0;
                        }
                        if (args[i + 1][0] == '-')
                        {
                            Console.WriteLine("Formate not corrected");
                            return 0;
                        }
                        i++;
                        // Convert.ToInt32 throws on non-numeric or out-of-range text, such as
                        // "80a" or "99999999999"; the catch turns that into a message and exit.
                        try
                        {
                            nas.Port = Convert.ToInt32(args[i]);
                        }
                        catch
                        {
                            Console.WriteLine("formatted not corrected");
                            return 0;
                        }
                    }
                    else if (args[i] == "-https")
                    {
                        if (i + 1 >= args.Length)
                        {
                            Console.WriteLine("Please set value");
                            return 0;
                        }
                        if (args[i + 1][0] == '-')
                        {
                            Console.WriteLine("formate not corrected");
                            return 0;
                        }
                        i++;
                        // Convert.ToBoolean accepts only "true" or "false" in any letter case, so
                        // "1" or "yes" falls into the catch.
                        try
                        {
                            nas.HttpsEnabled = Convert.ToBoolean(args[i]);
                        }
                        catch
                        {
                            Console.WriteLine("formatted not corrected");
                            return 0;
                        }
                    }
                    else
                    {
                        Console.WriteLine("formatted not corrected");
                        return 0;
                    }
                }
                // NasUtil takes the HTTPS choice as an integer flag: 1 for HTTPS, 0 otherwise.
                int useSSL = (nas.HttpsEnabled == true) ? 1 : 0;
                int timeout = Global.CGI_TIMEOUT;

                // An empty session id means authentication failed; the branch exits with no
                // further output from Main, and nothing is saved.
                nas.Sid = nasUtil.NasAuthentication(nas, timeout, useSSL);
                if (nas.Sid == "")
                {
                    return 0;
                }
                // When the port check fails, the message shown comes from ERROR_auth first, then
                // ERROR_ex, and only if both are empty the generic Global.registerServicePort
                // text.
                if (nasUtil.CheckServicePort(nas, timeout, useSSL) == false)
                {    //check service port enable/disable or the port is expire or not
                    if (nasUtil.ERROR_auth != "")
                    {
                        Console.WriteLine(nasUtil.ERROR_auth);
                    }
                    else if (nasUtil.ERROR_ex != "")
                    {
                        Console.WriteLine(nasUtil.ERROR_ex);
                    }
                    else
                    {
                        Console.WriteLine(Global.registerServicePort);
                    }
                    return 0;
                }
                

                // GetNasSysInfo takes the entry by ref and fills it, including the ControllerList
                // read below; any status other than "OK" leaves both lists and stores unchanged.
                string status = nasUtil.GetNasSysInfo(ref nas, timeout, useSSL);
                if (status == "OK")
                {
                    bool duplicated = false;


                    // A duplicate is any controller serial number in a registered entry that
                    // matches any controller of the new device, so one device reached through a
                    // different IP is still detected.
                    foreach (NasUtil.Nas tnas in nasUtil.nasList)
                    {
                        foreach (NasUtil.NasController tnasC in tnas.ControllerList)
                        {
                            foreach (NasUtil.NasController nasC in nas.ControllerList)
                            {
                                if (tnasC.SerialNumber == nasC.SerialNumber)
                                {
                                    duplicated = true;
                                }
                            }
                        }
                    }

                    if (duplicated == true)
                    {
                        // Both lists are passed with the new entry before it is appended, so the
                        // removal runs on the lists as they stood before this add.
                        nasUtil.RemoveNasByRegisteredNas(nasUtil.nasList, nas);
                        nasUtil.RemoveNasByRegisteredNas(nasUtil.authNASList, nas);
                    }
                    nasUtil.GetIPType(ref nas, timeout, useSSL);

                    // The same Nas object is added to both lists, so both saves below write one
                    // set of values for this device.
                    nasUtil.nasList.Add(nas);
                    nasUtil.authNASList.Add(nas);
                    nasUtil.SaveNasToNasInfoListAll(nasUtil.nasList);
                    nasUtil.SaveNasToNasInfoList(nasUtil.authNASList);
                    Console.WriteLine("Add OK!");
                }
            }
            else if (opCode == "i")
            {
                // List mode: with no options it prints one line per registered entry, reading the
                // name from the first controller of each entry.
                if (args.Length <= 1)
                {
                    for (int i = 0; i < nasUtil.nasList.Count; i++)
                    {
                        Console.WriteLine("{0}  {1}  {2}", nasUtil.nasList[i].MasterIP, nasUtil.nasList[i].ControllerList[0].Name, nasUtil.nasList[i].ModelName);
                    }
                }
                else
                {
                    // Only "-ip" is accepted as a selector here, and the IP is taken from args[2]
                    // without the format check used by "a".
                    if (args[1] == "-ip")
                    {
                        if (2 >= args.Length)
                        {
                            Console.WriteLine("Please set the IP value");
                            return 0;
                        }
                        string ip = args[2];

                        returnValue = nasUtil.CheckNASConfigList(nasUtil.nasList, ip);
                        if (returnValue < 0)
                        {
                            Console.WriteLine("NAS IP not register, can't get information");
                            return 0;
                        }
                        // The details come only from nasList; authNASList is not consulted for
                        // this output.
                        Console.WriteLine("IP = {0}", nasUtil.nasList[returnValue].MasterIP);
                        Console.WriteLine("Model Name = {0}", nasUtil.nasList[returnValue].ModelName);
                        Console.WriteLine("NAS Name = {0}", nasUtil.nasList[returnValue].ControllerList[0].Name);
                        Console.WriteLine("User Name = {0}", nasUtil.nasList[returnValue].Username);
                        Console.WriteLine("Port = {0}", nasUtil.nasList[returnValue].Port);
                        Console.WriteLine("HTTPSEnable = {0}", nasUtil.nasList[returnValue].HttpsEnabled);
                    }
                    else
                    {
                        Console.WriteLine(" Please use \"-ip\" to select the NAS server");
                    }
                }
            }
            else if (opCode == "r")
            {
                // Remove: deletes the entry with the given IP from nasList and, when present, from
                // authNASList.
                if (args.Length <= 1)
                {
                    Console.WriteLine("Please use \"h\" to get help");
                    return 0;

                }
                if (args[1] == "-ip")
                {
                    if (2 >= args.Length)
                    {
                        Console.WriteLine("Please set the IP value");
                        return 0;
                    }
                    string ip = args[2];

                    // nasList is passed by ref and only saved when the removal reports success, so
                    // an unknown IP writes nothing and prints no confirmation.
                    if (nasUtil.CmdRemoveNasByIP(ref nasUtil.nasList, ip))
                    {
                        nasUtil.SaveNasToNasInfoListAll(nasUtil.nasList);
                        // An IP can be registered in the full list but missing from the second, so
                        // the second store is rewritten only when CheckRemoveIP reports a change.
                        if (nasUtil.CheckRemoveIP(ref nasUtil.authNASList, ip))
                        {
                            nasUtil.SaveNasToNasInfoList(nasUtil.authNASList);
                        }
                        Console.WriteLine("Remove OK!");
                    }
                }
                else
                {
                    Console.WriteLine(" Please use \"-ip\" to select the NAS server");
                }


            }
            else if (opCode == "m")
            {
                
                // Modify: each flag below records whether its option was given, so only the
                // supplied fields overwrite the registered entry and the rest keep their stored
                // values.
                returnValue = -1;
                bool ip = false, newUser = false, password = false, port = false, https = false;
                NasUtil.Nas modifyNAS = new NasUtil.Nas();
                if (args.Length <= 1)
                {
                    Console.WriteLine("Please use \"h\" to get help");
                    return 0;
                }

                int i = 1;
                for (i = 1; i < args.Length; i++)
                {
                    if (args[i] == "-ip")
                    {
                        if (i + 1 >= args.Length)
                        {
                            Console.WriteLine("Please set value");
                            return 0;
                        }
                        if (args[i + 1][0] == '-')
                        {
                            Console.WriteLine("Formate not corrected");
                            return 0;
                        }
                        // If "-ip" appears more than once, the last occurrence sets both
                        // modifyNAS.MasterIP and the index in returnValue.
                        i++;
                        modifyNAS.MasterIP = args[i];

                        returnValue = nasUtil.CheckNASConfigList(nasUtil.nasList, modifyNAS.MasterIP);
                        if (returnValue < 0)
                        {
                            Console.WriteLine("NAS IP not register, can't Modify");
                            return 0;
                        }
                        // The IP is checked against nasList during parsing, so an unregistered
                        // address stops the command before any other option is examined.
                        ip = true;
                    }
                    else if (args[i] == "-u")
                    {
                        if (i + 1 >= args.Length)
                        {
                            Console.WriteLine("Please set value");
                            return 0;
                        }
                        if (args[i + 1][0] == '-')
                        {
                            Console.WriteLine("Formate not corrected");
                            return 0;
                        }
                        i++;
                        modifyNAS.Username = args[i];
                        newUser = true;
                    }
                    else if (args[i] == "-pwd")
                    {
                        if (i + 1 >= args.Length)
                        {
                            Console.WriteLine("Please set value");
                            return 0;
                        }
                        if (args[i + 1][0] == '-')
                        {
                            Console.WriteLine("Formate not corrected");
                            return 0;
                        }
                        i++;
                        modifyNAS.Password = args[i];
                        password = true;
                    }
                    else if (args[i] == "-p")
                    {
                        if (i + 1 >= args.Length)
                        {
                            Console.WriteLine("Please set value");
                            return 0;
                        }
                        if (args[i + 1][0] == '-')
                        {
                            Console.WriteLine("Formate not corrected");
                            return 0;
                        }
                        i++;
                        try
                        {
                            modifyNAS.Port = Convert.ToInt32(args[i]);
                            port = true;
                        }
                        catch
                        {
                            Console.WriteLine("Formatted not corrected");
                            return 0;
                        }
                    }
                    else if (args[i] == "-https")
                    {
                        if (i + 1 >= args.Length)
                        {
                            Console.WriteLine("Please set value");
                            return 0;
                        }
                        if (args[i + 1][0] == '-')
                        {
                            Console.WriteLine("Formate not corrected");
                            return 0;
                        }
                        i++;
                        try
                        {
                            modifyNAS.HttpsEnabled = Convert.ToBoolean(args[i]);
                            https = true;
                        }
                        catch
                        {
                            Console.WriteLine("Formatted not corrected");
                            return 0;
                        }
                    }
                    else
                    {
                        Console.WriteLine("Formatted not corrected");
                        return 0;
                    }
                }
                // Without "-ip", returnValue would still be -1, so this check has to come before
                // the list is indexed.
                if (ip == false)
                {
                    Console.WriteLine("Please select NAS by using -ip");
                    return 0;
                }
                // Writes back the IP that was used for the lookup; the other fields are copied
                // only when their flag is set.
                nasUtil.nasList[returnValue].MasterIP = modifyNAS.MasterIP;
                if (https == true)
                {
                    nasUtil.nasList[returnValue].HttpsEnabled = modifyNAS.HttpsEnabled;
                }
                if (port == true)
                {
                    nasUtil.nasList[returnValue].Port = modifyNAS.Port;
                }
                if (password == true)
                {
                    nasUtil.nasList[returnValue].Password = modifyNAS.Password;
                }
                if (newUser == true)
                {
                    nasUtil.nasList[returnValue].Username = modifyNAS.Username;
                }
                nasUtil.SaveNasToNasInfoListAll(nasUtil.nasList);
                // The second list is matched by the same IP; on a hit its slot is replaced with
                // the nasList object itself, so both lists then share one instance.
                int authIndex = nasUtil.CheckNASConfigList(nasUtil.authNASList, modifyNAS.MasterIP);
                if (authIndex >= 0)
                {
                    nasUtil.authNASList[authIndex] = nasUtil.nasList[returnValue];
                }
                // The second store is saved even when the IP was not found in it, in which case
                // its contents are written back unchanged.
                nasUtil.SaveNasToNasInfoList(nasUtil.authNASList);
                Console.WriteLine("Modify OK!");

            }
            
            else if (opCode == "s")
            {
                // A 16-byte request packet is filled in by SetPackage and sent by Broadcast, which
                // collects one SearchConfig per reply into scList.
                byte[] package = new byte[16];

                nasUtil.SetPackage(ref package);

                List<NasUtil.SearchConfig> scList = new List<NasUtil.SearchConfig>();

                nasUtil.Broadcast(package, ref scList);
                int i = 0;
                // The number of replies is printed first, followed by a fixed-width table whose
                // columns match the widths in the format strings below.
                Console.WriteLine("{0}", scList.Count);
                Console.WriteLine("IP                NAS Name      Model               Firmware");
                for (i = 0; i < scList.Count; i++)
                {
                    // CheckFirmware decides per device, from model name and firmware string,
                    // whether the row is marked "(not support)"; both kinds of device are listed.
                    if (nasUtil.CheckFirmware(scList[i].modelName, scList[i].sfirmware) == true)
                    {
                        Console.WriteLine("{0,-16}  {1,-12}  {2,-18}  {3}", scList[i].IP, scList[i].name, scList[i].modelName, scList[i].sfirmware);
                    }
                    else
                    {
                        Console.WriteLine("{0,-16}  {1,-12}  {2,-18}  {3} (not support)", scList[i].IP, scList[i].name, scList[i].modelName, scList[i].sfirmware);

                    }
                }
            }
            else if (opCode == "h")
            {
                Console.WriteLine("h: List help usage");
                Console.WriteLine("[ex] qsmiscli.exe h");
                Console.WriteLine("");
                Console.WriteLine("s : Search NAS server in the LAN");
                Console.WriteLine("[ex] qsmiscli.exe s");
                Console.WriteLine("");

                Console.WriteLine("i : List NAS server which is registered");
                Console.WriteLine("    -ip: Set IP  [\"\"]");
                Console.WriteLine("[ex] qsmiscli.exe i");
                Console.WriteLine("[ex] qsmiscli.exe i -ip 192.168.72.42");
                Console.WriteLine("");
                Console.WriteLine("a : Add NAS server to NASInfoList.xml");
                Console.WriteLine("    -ip: Set IP  [\"\"]");
                Console.WriteLine("    -u: Set username  [\"\"]");
                Console.WriteLine("    -pwd: Set password  [\"\"]");
                Console.WriteLine("    -p: Set port  [8080]");
                Console.WriteLine("    -https: Set using https[true] or not [false]");
                Console.WriteLine("[ex] qsmiscli.exe a -ip 192.168.72.42 -u admin -pwd admin -p 8080 -https true");
                Console.WriteLine("");
                Console.WriteLine("r : Remove NAS server which is registered from NASInfoList.xml");
                Console.WriteLine("    -ip: Set IP  [\"\"]");
                Console.WriteLine("[ex] qsmiscli.exe r -ip 192.168.72.42");
                Console.WriteLine("");
                Console.WriteLine("m : Modify NAS server which is registered from NASInfoList.xml");
                Console.WriteLine("    -ip: Set IP  [\"\"]");
                Console.WriteLine("    -u: Set username  [\"\"]");
                Console.WriteLine("    -pwd: Set password  [\"\"]");
                Console.WriteLine("    -p: Set port  [8080]");
                Console.WriteLine("    -https: Set using https[true] or not [false]");
                Console.WriteLine("[ex] qsmiscli.exe m -ip 192.168.72.42 -u admin -pwd admin -p 8080 -https true");
                // The start and stop commands are listed without examples because they take no
                // options.
                Console.WriteLine("start: Start service");
                Console.WriteLine("stop: Stop service");
            }
            else if (opCode == "start")
            {
                // Service control is delegated entirely to NasUtil; no list changes or saves
                // happen on this path.
                nasUtil.StartService();
            }
            else if (opCode == "stop")
            {
                nasUtil.StopService();
            }
            else
            {
                // Any unrecognised first argument ends here after the loads above, so an invalid
                // command still needs an administrator account and reads both stores.
                Console.WriteLine("Input Formatted incorrectly");
                Console.WriteLine("Using h to get help");
                Console.WriteLine("[ex] ZENRATEC_NAS_register_Console.exe h");
            }
            // Reached after every branch that does not exit early, so success and failure both end
            // with exit code 0.
            return 0;
        }
    }
}
