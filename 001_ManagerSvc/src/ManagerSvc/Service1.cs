/*
 * Keeps other Windows services on this machine in step with a remote server. OnStart runs three
 * threads. A log writer drains the shared _logs queue into daily text files. A poller retries the
 * server's service list about every 31 seconds until it succeeds, then starts each listed service.
 * A loopback listener accepts update and delete commands. An update stops a service, downloads its
 * directory tree over TCP into paths confined to the base directory, and starts it again. A delete
 * stops the service, uninstalls it and removes its folder. Every thread reports through Trace and
 * stops looping after OnStop sets IsClose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.ServiceProcess;

using System.Net;
using System.Net.Sockets;

using Newtonsoft.Json;
using System.Linq;
using System.Configuration.Install;
using System.Data;

namespace ManagerSvc
{
    public partial class Service1 : ServiceBase
    {
        /// <summary>
        /// TCP port on the remote server for the service-list request; per-service requests use
        /// each SvcInfo's own server_port instead.
        /// </summary>
        private const int server_port = 11350;
        /// <summary>
        /// Loopback port LocalSocket listens on for update and delete commands.
        /// </summary>
        private const int host_port = 11351;
        /// <summary>
        /// Set in OnStart before any thread starts. Log files, downloaded files and deleted folders
        /// are all resolved against it.
        /// </summary>
        private string base_directory;
        /// <summary>
        /// Set by OnStop and checked by every thread loop. The log thread exits only once the queue
        /// is also empty.
        /// </summary>
        private bool IsClose = false;
        /// <summary>
        /// Encoding for every request and reply sent or received over sockets.
        /// </summary>
        private Encoding encoding = Encoding.UTF8;

        public Service1() => InitializeComponent();

        protected override void OnStart(string[] args)
        {
            // Must be assigned before the threads below, which build paths from it.
            base_directory = AppDomain.CurrentDomain.BaseDirectory;

            /* Log */
            new Thread(new ThreadStart(Thread_Log_Run)).Start();
            // Each start is followed by a 100 ms pause, so the threads begin in this order: log
            // writer, server poller, local listener.
            Thread.Sleep(100);

            /* Timer */
            new Thread(new ThreadStart(Thread_Timer_Run)).Start();
            Thread.Sleep(100);

            /* LocalSocket*/
            new Thread(new ThreadStart(LocalSocket)).Start();
            Thread.Sleep(100);
        }
        protected override void OnStop()
        {
            IsClose = true;

            // Closing the listener makes the blocking Accept in LocalSocket throw, so that loop
            // can reach its IsClose check and end.
            host_socket?.Close();
            host_socket?.Dispose();
        }

        #region Log

        /// <summary>
        /// Log添加
        /// </summary>
        /// <param name="Info">Log信息</param>
        private void Trace(DataClass.LogInfo Info)
        {
            // Only queues the entry; Thread_Log_Run writes it. The timestamp is always overwritten
            // with the time of queuing, and any failure here is swallowed.
            try
            {
                Info.Timestamp = DateTime.Now.ToString("HH:mm:ss.ffffff");
                lock (_logs) _logs.Add(Info);
            }
            catch { }
        }

        /// <summary>
        /// Shared FIFO queue of pending log entries. Producers add under a lock on the list itself,
        /// and the log thread removes from the front under the same lock.
        /// </summary>
        private List<DataClass.LogInfo> _logs = new List<DataClass.LogInfo>();
        /// <summary>
        /// Log写入线程
        /// </summary>
        private void Thread_Log_Run()
        {
            Trace(new DataClass.LogInfo
            {
                Module = "Log",
                Category = "Thread",
                Option = "Run"
            });

            // Day of month and yyyyMMdd stamp of the open files. When the day changes, the current
            // set is dropped and new file names are used.
            int nDay = DateTime.Now.Day;

            string file_date = DateTime.Now.ToString("yyyyMMdd");
            // Open log files, one per distinct LogInfo.File value, each keeping its StreamWriter
            // until the day changes or the thread ends.
            List<DataClass.LogFile> LogFile_List = new List<DataClass.LogFile>();

            while (true)
            {
                try
                {
                    #region Close
                    // Idle wait: with nothing queued and no shutdown requested, the queue is
                    // checked every 500 ms.
                    if (!IsClose && _logs.Count == 0)
                    {
                        Thread.Sleep(500);
                        continue;
                    }
                    #endregion

                    #region Next day
                    // On a new day every open entry is cleared and dropped, so the next write
                    // reopens each file under the new date stamp.
                    if (nDay != DateTime.Now.Day)
                    {
                        foreach (DataClass.LogFile iLog in LogFile_List) iLog.Clear();
                        LogFile_List.Clear();

                        nDay = DateTime.Now.Day;

                        file_date = DateTime.Now.ToString("yyyyMMdd");
                    }
                    else if (IsClose && _logs.Count == 0)
                    {
                        // Shutdown with an empty queue: the open files are released and the thread
                        // ends, so entries queued before this point are written first.
                        foreach (DataClass.LogFile iLog in LogFile_List) iLog.Clear();
                        LogFile_List.Clear();
                        return;
                    }
                    #endregion

                    #region Dequeue
                    DataClass.LogInfo Info;
                    lock (_logs)
                    {
                        Info = _logs[0];
                        _logs.RemoveAt(0);
                    }
                    #endregion

                    #region Data wash
                    if (Info == null) continue;
                    // Missing fields get defaults: file name Log, the current time, and empty
                    // strings for the other columns.
                    string File = Info.File == null ? "Log" : Info.File;
                    string Timestamp = Info.Timestamp == null ? DateTime.Now.ToString("HH:mm:ss.ffffff") : Info.Timestamp;
                    string Module = Info.Module == null ? "" : Info.Module;
                    string Category = Info.Category == null ? "" : Info.Category;
                    string Function = Info.Function == null ? "" : Info.Function;
                    string Identify = Info.Identify == null ? "" : Info.Identify;
                    string Option = Info.Option == null ? "" : Info.Option;
                    string Message = Info.Message == null ? "" : Info.Message;
                    bool IsCreate = false;

                    // Linear search by file name. LogFileCnt doubles as the result index. On a
                    // match it becomes that index; otherwise it stays equal to Count, which is
                    // where the new entry is added below. Example: with two open files and a first
                    // Error entry, nothing matches, it stays 2, and the new writer lands at index
                    // 2.
                    int LogFileCnt = LogFile_List == null ? 0 : LogFile_List.Count;
                    for (int i = 0; i < LogFileCnt; i++)
                    {
                        if (LogFile_List[i].File != File) continue;
                        LogFileCnt = i;
                        IsCreate = true;
                        break;
                    }

                    StringBuilder sMessage = new StringBuilder();
                    if (!IsCreate)
                    {
                        // The file path is base_directory, then log\, then the file name, the date
                        // stamp and .txt, for example Error followed by yyyyMMdd.txt.
                        string path = base_directory + $@"log\";
                        string file = path + File + file_date + ".txt";

                        if (!Directory.Exists(path)) Directory.CreateDirectory(path);
                        // A header row is built only for a file that does not exist yet. For an
                        // existing file sMessage stays empty, so a blank line is appended instead.
                        if (!System.IO.File.Exists(file))
                        {
                            sMessage.Append("#Timestamp".PadRight(20));
                            sMessage.Append('\t');
                            sMessage.Append("#Module".PadRight(20));
                            sMessage.Append('\t');
                            sMessage.Append("#Category".PadRight(20));
                            sMessage.Append('\t');
                            sMessage.Append("#Function".PadRight(20));
                            sMessage.Append('\t');
                            sMessage.Append("#Identify".PadRight(20));
                            sMessage.Append('\t');
                            sMessage.Append("#Option".PadRight(20));
                            sMessage.Append('\t');
                            sMessage.Append("#Message");
                        }
                        // AppendText creates the file or opens it for appending. The writer stays
                        // open in LogFile_List until the day changes or the thread ends.
                        StreamWriter streamWriter = System.IO.File.AppendText(file);
                        streamWriter.WriteLine(sMessage.ToString());
                        sMessage.Clear();

                        LogFile_List.Add(new DataClass.LogFile
                        {
                            File = File,
                            StreamWriter = streamWriter
                        });
                    }
                    #endregion

                    #region Write
                    // Each column is padded to at least 20 characters and separated by tabs.
                    // PadRight never truncates, so a longer value shifts the later columns.
                    sMessage.Append(Timestamp.PadRight(20));
                    sMessage.Append('\t');
                    sMessage.Append(Module.PadRight(20));
                    sMessage.Append('\t');
                    sMessage.Append(Category.PadRight(20));
                    sMessage.Append('\t');
                    sMessage.Append(Function.PadRight(20));
                    sMessage.Append('\t');
                    sMessage.Append(Identify.PadRight(20));
                    sMessage.Append('\t');
                    sMessage.Append(Option.PadRight(20));
                    sMessage.Append('\t');
                    sMessage.Append(Message);
                    LogFile_List[LogFileCnt].StreamWriter.WriteLine(sMessage.ToString());
                    sMessage.Clear();
                    // Flushing after every line puts each entry on disk at once rather than when
                    // the writer is released.
                    LogFile_List[LogFileCnt].StreamWriter.Flush();
                    #endregion
                }
                catch 
                {
                    // After a failure, a backlog of more than 128 entries (1024 / 8) is discarded;
                    // a smaller backlog is left for the next pass.
                    if (_logs.Count > (1024 / 8)) lock (_logs) _logs.Clear();
                }
            }
        }
        #endregion

        #region Timer
        private void Thread_Timer_Run()
        {
            Trace(new DataClass.LogInfo
            {
                Module = "Timer",
                Category = "Thread",
                Option = "Run"
            });

            // The finally block sleeps 1 s per pass, and a request goes out only when timout has
            // reached 30. So after the first attempt, retries come about every 31 s. timout starts
            // at 30, so the first request is sent at once.
            int count = 30;

            try
            {
                int timout = count;

                while(!IsClose)
                {
                    try
                    {
                        if (timout < count)
                        {
                            timout++;
                            continue;
                        }
                        timout = 0;

                        // A successful fetch ends polling; this thread does not fetch the list
                        // again.
                        if (server_get_svc_list()) break;
                    }
                    catch (Exception e)
                    {
                        Trace(new DataClass.LogInfo
                        {
                            File = "Error",
                            Module = "Server <-> Manager",
                            Category = "Socket",
                            Function = "ServerSocket",
                            Message = e.Message ?? ""
                        });

                    } finally { Thread.Sleep(1000); }
                }

                // Runs once after polling ends, including when shutdown ended it, and asks each
                // listed service to start.
                svc_control_and_action();
            }
            catch(Exception e)
            {
                Trace(new DataClass.LogInfo
                {
                    File = "Error",
                    Module = "Server <-> Manager",
                    Category = "Socket",
                    Function = "ServerSocket",
                    Message = e.Message ?? ""
                });
            }
            finally { Thread.Sleep(1000); }
        }


        #endregion

        #region Socket

        /// <summary>
        /// Sends one text request and reads until the peer closes, so a reply split over several
        /// reads is joined before decoding. Expects an IPv4 address string such as url_to_ip
        /// returns. Returns the decoded reply, or null on any connection or I/O failure, which is
        /// logged to the Error file. Each request sent and reply received is also logged to the
        /// Socket file.
        /// </summary>
        private string Socket(string _ip, int _port, string _action)
        {
            string result = null;
            IPAddress.TryParse(_ip, out IPAddress address);
            EndPoint point = new IPEndPoint(address, _port);
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.Connect(point);

                byte[] action = encoding.GetBytes(_action);
                socket.Send(action, SocketFlags.None);
                Trace(new DataClass.LogInfo
                {
                    File = "Socket",
                    Module = "Socket",
                    Category = "Send",
                    Message = _action ?? ""
                });

                // the server closes the connection after its reply, which may come in several parts
                action = new byte[socket.ReceiveBufferSize];
                MemoryStream reply = new MemoryStream();
                // Receive returns 0 only once the peer has shut down its side; until then each
                // chunk is appended. Example: 1500 bytes arriving as 1024 + 476 give two writes,
                // then the 0 that ends the loop.
                for (int count; (count = socket.Receive(action, SocketFlags.None)) > 0;) reply.Write(action, 0, count);
                result = encoding.GetString(reply.ToArray());
                Trace(new DataClass.LogInfo
                {
                    File = "Socket",
                    Module = "Socket",
                    Category = "Receive",
                    Message = result ?? ""
                });
            }
            catch(Exception e)
            {
                Trace(new DataClass.LogInfo
                {
                    File = "Error",
                    Module = "Socket",
                    Category = "Socket",
                    Function = "Socket",
                    Message = e.Message ?? ""
                });
            }
            finally
            {
                socket?.Close();
                socket?.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Sends the request, then reads exactly file.file_size bytes of raw content. Returns null
        /// if the peer closes early or on any error; bytes beyond file_size are not read. A
        /// file_size of 0 returns an empty array without reading.
        /// </summary>
        private byte[] Socket_File(string _ip, int _port, string _action, DataClass.FileInfo file)
        {
            IPAddress.TryParse(_ip, out IPAddress address);
            EndPoint point = new IPEndPoint(address, _port);
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.Connect(point);

                // action
                byte[] action = encoding.GetBytes(_action);
                socket.Send(action, SocketFlags.None);

                // file content
                action = new byte[file.file_size];
                int received = 0;
                while (received < action.Length)
                {
                    // Receive may return fewer bytes than asked, so the buffer is filled from
                    // offset received onward until full. Example: size 5000 read as 4096 then 904
                    // ends with received = 5000.
                    int count = socket.Receive(action, received, action.Length - received, SocketFlags.None);
                    if (count == 0) return null;
                    received += count;
                }

                return action;
            }
            catch (Exception e)
            {
                Trace(new DataClass.LogInfo
                {
                    File = "Error",
                    Module = "Socket",
                    Category = "File",
                    Function = "Socket_File",
                    Message = e.Message ?? ""
                });
            }
            finally
            {
                socket?.Close();
                socket?.Dispose();
            }

            return null;
        }
        
        /// <summary>
        /// Talks to a service on this machine; svc_get_asst_info uses it for the initial query.
        /// </summary>
        private string SvcSocket(int _port, string _action) => Socket("127.0.0.1", _port, _action);

        private Socket host_socket = null;
        /// <summary>
        /// Runs on its own thread and binds the loopback port with a backlog of 10. It serves one
        /// connection at a time, and LocalHandle finishes each one before the next Accept. A bind
        /// failure is logged and ends the thread with no listener.
        /// </summary>
        private void LocalSocket()
        {
            EndPoint point = new IPEndPoint(IPAddress.Loopback, host_port);
            host_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                host_socket.Bind(point);
                host_socket.Listen(10);
            }
            catch (Exception e)
            {
                Trace(new DataClass.LogInfo
                {
                    File = "Error",
                    Module = "Local",
                    Category = "Socket",
                    Function = "LocalSocket",
                    Message = e.Message ?? ""
                });
                return;
            }

            while (!IsClose)
            {
                try
                {
                    // Blocks until a client connects. After OnStop closes host_socket it throws,
                    // and the catch plus the IsClose check end the loop.
                    Socket socket = host_socket.Accept();

                    LocalHandle(ref socket);
                }
                catch (Exception e)
                {
                    Trace(new DataClass.LogInfo
                    {
                        File = "Error",
                        Module = "Local",
                        Category = "Socket",
                        Function = "LocalSocket",
                        Message = e.Message ?? ""
                    });
                }
                finally { Thread.Sleep(100); }
            }
        }
        /// <summary>
        /// Reads one request with a single Receive, so the whole JSON TransferInfo must arrive in
        /// the first read. action is matched case-insensitively. For update and delete, result
        /// carries a service name, and each svc_list entry with exactly that name gets its own
        /// worker thread. The reply 1 is therefore sent once the work has started, not when it
        /// finishes.
        /// </summary>
        private void LocalHandle(ref Socket _socket)
        {
            try
            {
                byte[] result = new byte[_socket.ReceiveBufferSize];
                int count = _socket.Receive(result, SocketFlags.None);
                string request = encoding.GetString(result, 0, count);

                DataClass.TransferInfo info = JsonConvert.DeserializeObject<DataClass.TransferInfo>(request);
                // A body that parses to null gets no reply; the connection is just closed.
                if (info == null) return;

                switch(info.action.ToLower())
                {
                    case "update":
                        { 
                            string svc_name = info.result;
                            // svc_list holds the last list fetched from the server, so only
                            // services the server listed can be updated or deleted.
                            foreach (var svc in svc_list.svcs)
                            {
                                if (svc.svc_name == svc_name)
                                {
                                    new Thread(() => SvcUpdate(svc)).Start();
                                    Thread.Sleep(100);
                                }
                            }
                        }
                        result = encoding.GetBytes("1");
                        break;
                    case "delete":
                        { 
                            string svc_name = info.result;
                            foreach (var svc in svc_list.svcs)
                            {
                                if(svc.svc_name == svc_name)
                                {
                                    new Thread(() => SvcDelete(svc)).Start();
                                    Thread.Sleep(100);
                                }
                            }
                        }
                        result = encoding.GetBytes("1");
                        break;
                    default:
                        break;
                }

                _socket?.Send(result, SocketFlags.None);
                // Shutdown before Close lets the reply go out in full and tells the client the
                // reply has ended.
                _socket?.Shutdown(SocketShutdown.Both);
            }
            catch(Exception e)
            {
                Trace(new DataClass.LogInfo
                {
                    File = "Error",
                    Module = "Local",
                    Category = "Socket",
                    Function = "LocalHandle",
                    Message = e.Message ?? ""
                });
            }
            finally
            {
                _socket?.Close();
                _socket?.Dispose();
            }
        }
        #endregion

        #region Server
        /// <summary>
        /// Resolves the host part of an absolute URL through DNS and returns its first IPv4 address
        /// as text, since Socket builds only IPv4 endpoints. A bad URL, a DNS failure or the lack
        /// of any IPv4 address throws to the caller.
        /// </summary>
        private string url_to_ip(string url)
        {
            try
            {
                Uri uri = new Uri(url);
                string ip = Dns.GetHostAddresses(uri.Host).First(a => a.AddressFamily == AddressFamily.InterNetwork).ToString();
                return ip;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// Only the host part of this URL is used; the port comes from server_port.
        /// </summary>
        private string server_url = "http://manager.example";
        /// <summary>
        /// Shared between threads. It is the request sent to the server and, after a successful
        /// call, is replaced by the server's reply. It also supplies the services LocalHandle can
        /// act on.
        /// </summary>
        private DataClass.SvcList svc_list = new DataClass.SvcList()
        {
            action = "svclist",
        };
        /// <summary>
        /// Sends the current svc_list as JSON, so after the first success the previous reply is
        /// what gets sent, and replaces svc_list with the parsed reply. Returns true only when a
        /// reply arrived and parsed to a non-null list; failures are logged and return false.
        /// </summary>
        private bool server_get_svc_list()
        {
            #region

            try
            {
                string _action = JsonConvert.SerializeObject(svc_list);

                string result = Socket(url_to_ip(server_url), server_port, _action);

                if (result == null) return false;
                else
                {
                    svc_list = JsonConvert.DeserializeObject<DataClass.SvcList>(result);
                    if (svc_list == null) return false;
                }
            }
            catch(Exception e)
            {
                Trace(new DataClass.LogInfo
                {
                    File = "Error",
                    Module = "Socket",
                    Category = "Server",
                    Function = "server_get_svc_list",
                    Message = e.Message ?? ""
                });
                return false;
            }
            finally { Thread.Sleep(100); }

            #endregion

            return true;
        }
        /// <summary>
        /// Asks the service's own server for its state, wrapping the SvcInfo JSON inside a
        /// TransferInfo with action svcinfo. On success it copies svc_status and svc_action into
        /// _svc. If the reply parses to null at either level, it sets svc_status to 6 and returns
        /// false.
        /// </summary>
        private bool server_get_svc_info(ref DataClass.SvcInfo _svc)
        {
            #region
            try
            {
                string svc = JsonConvert.SerializeObject(_svc);
                string action = JsonConvert.SerializeObject(new DataClass.TransferInfo
                {
                    action = "svcinfo",
                    result = svc
                });

                string result = Socket(url_to_ip(_svc.server_url), _svc.server_port, action);
                DataClass.TransferInfo info = JsonConvert.DeserializeObject<DataClass.TransferInfo>(result);
                if (info == null)
                {
                    _svc.svc_status = 6;
                    return false;
                }

                DataClass.SvcInfo svc_info = JsonConvert.DeserializeObject<DataClass.SvcInfo>(info.result);
                if (svc_info == null)
                {
                    _svc.svc_status = 6;
                    return false;
                }

                _svc.svc_status = svc_info.svc_status;
                _svc.svc_action = svc_info.svc_action;
            }
            catch (Exception e)
            {
                Trace(new DataClass.LogInfo
                {
                    File = "Error",
                    Module = "Socket",
                    Category = "Server",
                    Function = "server_get_svc_info",
                    Message = e.Message ?? ""
                });
                return false;
            }
            finally { Thread.Sleep(100); }
            #endregion
            return true;
        }

        /// <summary>
        /// Requests a service's file tree from its server. The reply is a TransferInfo whose result
        /// holds a DirInfo as JSON. Returns that tree, or null if there is no reply, it does not
        /// parse, or any step throws.
        /// </summary>
        private DataClass.DirInfo server_get_files_list(DataClass.SvcInfo _svc)
        {
            #region
            try
            {
                string action = JsonConvert.SerializeObject(new DataClass.TransferInfo
                {
                    action = "filelist"
                });

                string result = Socket(url_to_ip(_svc.server_url), _svc.server_port, action);

                if (result == null) return null;
                else
                {
                    DataClass.TransferInfo info = JsonConvert.DeserializeObject<DataClass.TransferInfo>(result);
                    if (info == null) return null;

                    Trace(new DataClass.LogInfo
                    {
                        Module = "Socket",
                        Category = "Server",
                        Function = "server_get_files_list",
                        Option = $"Action: {info.action}",
                        Message = $"Result: {info.result}"
                    });

                    return JsonConvert.DeserializeObject<DataClass.DirInfo>(info.result);
                }
            }
            catch (Exception e)
            {
                Trace(new DataClass.LogInfo
                {
                    File = "Error",
                    Module = "Socket",
                    Category = "Server",
                    Function = "server_get_files_list",
                    Message = e.Message ?? ""
                });
            }
            finally { Thread.Sleep(100); }
            #endregion

            return null;
        }
        /// <summary>
        /// Downloads one file with Socket_File, which expects exactly file_size bytes, and writes
        /// it through create_file. Returns false if either step fails, which makes dir_file stop at
        /// the first failed file.
        /// </summary>
        private bool server_get_file(DataClass.SvcInfo _svc, DataClass.FileInfo _file)
        {
            #region
            try
            {
                string file = JsonConvert.SerializeObject(_file);
                string action = JsonConvert.SerializeObject(new DataClass.TransferInfo
                {
                    action = "file",
                    result = file
                });

                byte[] bytes = Socket_File(url_to_ip(_svc.server_url), _svc.server_port, action, _file);

                if (bytes == null) return false;

                if (!create_file(_file, bytes)) return false;

                Trace(new DataClass.LogInfo
                {
                    Module = "Socket",
                    Category = "Server",
                    Function = "server_get_file",
                    Message = $"File: {_file.file_name}"
                });
            }
            catch (Exception e)
            {
                Trace(new DataClass.LogInfo
                {
                    File = "Error",
                    Module = "Socket",
                    Category = "Server",
                    Function = "server_get_file",
                    Message = e.Message ?? ""
                });
                return false;
            }
            finally { Thread.Sleep(100); }
            #endregion

            return true;
        }
        #endregion

        #region Svc
        /// <summary>
        /// Sends an initial request to the service on its local port. Returns the result string of
        /// its TransferInfo reply, or null if the reply does not parse or any step fails.
        /// </summary>
        private string svc_get_asst_info(DataClass.SvcInfo _svc)
        {
            #region 
            try
            {
                string action = JsonConvert.SerializeObject(new DataClass.TransferInfo
                {
                    action = "initial"
                });

                string result = SvcSocket(_svc.svc_port, action);
                DataClass.TransferInfo info = JsonConvert.DeserializeObject<DataClass.TransferInfo>(result);
                if (info == null)
                {
                    return null;
                }
                else
                {
                    return info.result;
                }
            }
            catch (Exception e)
            {
                Trace(new DataClass.LogInfo
                {
                    File = "Error",
                    Module = "Socket",
                    Category = "Svc",
                    Function = "svc_get_asst_info",
                    Message = e.Message ?? ""
                });
            }
            finally { Thread.Sleep(100); }
            #endregion

            return null;
        }

        /// <summary>
        /// Depth-first copy of one directory: create it, download its files, then recurse into each
        /// subdirectory. The directory comes first because create_file does not create folders.
        /// Returns false at the first failed file or subtree and leaves the rest undone. A failure
        /// inside create_dir is only logged and does not stop the walk.
        /// </summary>
        private bool dir_file(DataClass.SvcInfo _svc, DataClass.DirInfo _dir)
        {
            create_dir(_dir);

            if(_dir?.files != null)
            {
                foreach (DataClass.FileInfo file in _dir?.files)
                    if (!server_get_file(_svc, file)) return false;
            }

            if(_dir?.dirs != null)
            {
                foreach (DataClass.DirInfo dir in _dir?.dirs)
                    if (!dir_file(_svc, dir)) return false;
            }

            return true;
        }

        /// <summary>
        /// Maps a server-supplied relative path onto base_directory and refuses anything that
        /// resolves outside it. Paths are joined by plain concatenation, so _path is expected to be
        /// relative. Example: with base C:\svc\, sub\a.txt gives C:\svc\sub\a.txt, while ..\x
        /// resolves to C:\x and throws IOException. The separator appended in the prefix test keeps
        /// a sibling such as C:\svc2 from passing. The base itself is allowed, and the comparison
        /// ignores case.
        /// </summary>
        private string base_path(string _path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(base_directory) ? "." : base_directory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string full = Path.GetFullPath(base_directory + _path);
            if (!string.Equals(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), root, StringComparison.OrdinalIgnoreCase)
                && !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException($"Path outside base directory: {_path}");
            return full;
        }

        private void create_dir(DataClass.DirInfo _dir)
        {
            try
            {
                string path = base_path(_dir.dir_path);
                if(!Directory.Exists(path))
                    Directory.CreateDirectory(path);
            }
            catch (Exception e)
            {
                Trace(new DataClass.LogInfo
                {
                    File = "Error",
                    Module = "File",
                    Category = "File",
                    Function = "create_dir",
                    Message = e.Message ?? ""
                });
            }
            finally { Thread.Sleep(100); }
        }

        private bool create_file(DataClass.FileInfo _file, byte[] bytes)
        {
            try
            {
                // FileMode.Create truncates an existing file, so a new download replaces it; the
                // parent folder must already exist.
                using (FileStream stream = System.IO.File.Open(base_path(_file.file_path), FileMode.Create, FileAccess.ReadWrite))
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
                return true;
            }
            catch(Exception e)
            {
                Trace(new DataClass.LogInfo
                {
                    File = "Error",
                    Module = "File",
                    Category = "File",
                    Function = "create_file",
                    Message = e.Message ?? ""
                });
                return false;
            }
            finally { Thread.Sleep(100); }
        }

        /// <summary>
        /// Finds the installed service by exact name and moves it toward the wanted state. It
        /// starts the service if it is stopped and _Switch is true, and stops it if it is running
        /// and _Switch is false. Start and Stop are only requested, not waited for. Returns true
        /// when the request was made or the service was already in that state. Any other status,
        /// such as a pending one, returns false so callers retry. A service that is not installed
        /// counts as stopped: stop succeeds and start fails.
        /// </summary>
        private bool SvcSwitch(string _SvcName, bool _Switch)
        {
            string info = string.Empty;
            try
            {
                ServiceController[] controllers = ServiceController.GetServices();
                foreach (ServiceController controller in controllers)
                {
                        
                    if (controller.ServiceName != _SvcName) continue;

                    if (_Switch && controller.Status == ServiceControllerStatus.Stopped)
                    {
                        info = "Start";
                        controller.Start();
                    }
                    else if (!_Switch && controller.Status == ServiceControllerStatus.Running)
                    {
                        info = "Stop";
                        controller.Stop();
                    }
                    else if (_Switch && controller.Status == ServiceControllerStatus.Running)
                    {
                        info = "Running";
                    }
                    else if(!_Switch && controller.Status == ServiceControllerStatus.Stopped)
                    {
                        info = "Stopped";
                    }
                    else
                    {
                        return false;
                    }
                    return true;
                }

                // not installed: nothing to stop, nothing to start
                info = "Not installed";
                return !_Switch;
            }
            catch (Exception e)
            {
                Trace(new DataClass.LogInfo
                {
                    File = "Error",
                    Module = "Svc <-> Svc",
                    Category = "Svc",
                    Function = "SvcSwitch",
                    Message = e.Message ?? ""
                });
            }
            finally
            {
                Trace(new DataClass.LogInfo
                {
                    Module = "Svc <-> Svc",
                    Category = "Svc",
                    Function = "SvcSwitch",
                    Message = $"{_SvcName}:{_Switch}:{info}"
                });
            }

            return false;
        }

        /// <summary>
        /// Runs on its own thread. It waits 5 s before each stop attempt until SvcSwitch succeeds,
        /// then uninstalls the service and deletes its folder under base_directory recursively. The
        /// folder name is the service name with a fixed prefix removed. The closing Delete log
        /// entry is written even when a step failed.
        /// </summary>
        private void SvcDelete(DataClass.SvcInfo _svc)
        {
            try
            {
                // Pending states make SvcSwitch return false, so the stop is retried every 5 s.
                do Thread.Sleep(5000); while (!SvcSwitch(_svc.svc_name, false));

                ServiceInstaller serviceInstaller = new ServiceInstaller();
                serviceInstaller.ServiceName = _svc.svc_name;
                serviceInstaller.Uninstall(null);

                DirectoryInfo directory = new DirectoryInfo(Path.Combine(base_directory, _svc.svc_name.Replace("RENVEVIA", "")));
                directory.Delete(true);
            }
            catch (Exception e)
            {
                Trace(new DataClass.LogInfo
                {
                    File = "Error",
                    Module = "Svc <-> Svc",
                    Category = "Svc",
                    Function = "SvcDelete",
                    Message = e.Message ?? ""
                });
            }
            finally
            {
                Trace(new DataClass.LogInfo
                {
                    Module = "Svc <-> Svc",
                    Category = "Svc",
                    Function = "SvcDelete",
                    Message = $"{_svc.svc_name}:Delete"
                });
            }
        }

        /// <summary>
        /// Runs on its own thread: it stops the service, downloads its full file tree from its
        /// server, then asks it to start again. Lib.Setup.Svc.Install holds the service name while
        /// files are written and is cleared afterwards. Retries use the timer thread's 1 s step.
        /// Here timout starts at 0, so the first attempt comes after about 30 s and later ones
        /// about 31 s apart.
        /// </summary>
        private void SvcUpdate(DataClass.SvcInfo _svc)
        {
            try
            {
                do Thread.Sleep(5000); while (!SvcSwitch(_svc.svc_name, false));

                Lib.Setup.Svc.Install = _svc.svc_name;

                int count = 30;
                int timout = 0;

                while (!IsClose)
                {
                    try
                    {
                        if (timout < count)
                        {
                            timout++;
                            continue;
                        }
                        timout = 0;

                        // A missing tree is retried. A partial copy is also redone from the start,
                        // overwriting files already written.
                        DataClass.DirInfo dir = server_get_files_list(_svc);
                        if (dir == null)
                        {
                            continue;
                        }

                        if (dir_file(_svc, dir)) break;
                    }
                    catch (Exception e)
                    {
                        Trace(new DataClass.LogInfo
                        {
                            File = "Error",
                            Module = "Svc <-> Svc",
                            Category = "Socket",
                            Function = "ServerSocket",
                            Message = e.Message ?? ""
                        });

                    }
                    finally { Thread.Sleep(1000); }
                }

                // Reached after success and also when shutdown ends the loop, so the service is
                // started again either way.
                Lib.Setup.Svc.Install = "";

                svc_control(_svc);
            }
            catch(Exception e)
            {
                Trace(new DataClass.LogInfo
                {
                    File = "Error",
                    Module = "Svc <-> Svc",
                    Category = "Svc",
                    Function = "SvcUpdate",
                    Message = e.Message ?? ""
                });
            }
            finally
            {
                Trace(new DataClass.LogInfo
                {
                    Module = "Svc <-> Svc",
                    Category = "Svc",
                    Function = "SvcUpdate",
                    Message = $"{_svc.svc_name}:Update"
                });
            }
        }

        /// <summary>
        /// Asks every service in the fetched list to start. svc_control catches its own errors, so
        /// one failing service does not stop the others.
        /// </summary>
        private void svc_control_and_action()
        {
            try
            {
                foreach (var svc in svc_list.svcs) svc_control(svc);
            }
            catch (Exception e)
            {
                Trace(new DataClass.LogInfo
                {
                    File = "Error",
                    Category = "Svc",
                    Function = "svc_control_and_action",
                    Message = e.Message ?? ""
                });
            }
            finally
            {
                Trace(new DataClass.LogInfo
                {
                    Category = "Svc",
                    Function = "svc_control_and_action"
                });
            }
        }

        /// <summary>
        /// Requests a start through SvcSwitch, ignores its result, and logs the status the server
        /// reported for the service.
        /// </summary>
        private void svc_control(DataClass.SvcInfo _svc)
        {
            try
            {
                SvcSwitch(_svc.svc_name, true);
            }
            catch (Exception e)
            {
                Trace(new DataClass.LogInfo
                {
                    File = "Error",
                    Category = "Svc",
                    Function = "svc_control",
                    Message = e.Message ?? ""
                });
            }
            finally
            {
                Trace(new DataClass.LogInfo
                {
                    Category = "Svc",
                    Function = "svc_control",
                    Message = $"Svc: {_svc.svc_name} / Statu: {_svc.svc_status}"
                });
            }
        }
        #endregion
    }
}
