/*
 * Installs a desktop client from a zip archive embedded as a manifest resource, either through a
 * small form or silently from the command line. Both paths run Install, which resolves the target
 * folder, refuses drive roots and foreign non-empty folders, checks the payload's SHA-256 and the
 * free space, validates every archive path, then extracts. FinalizeInstall then writes version and
 * marker files and runs PowerShell scripts from the extracted tools folder. Two marker files tell
 * a finished install from an interrupted one, so the same folder can be installed into again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Drawing;

internal class ClientInstaller : Form {
    const string Version = "0.5.22-beta.1";
    /// <summary>
    /// Lowercase hex SHA-256 of the embedded payload; Install formats the computed digest the same
    /// way before comparing.
    /// </summary>
    const string Hash = "57f5fe05717a0a10f6351ba4c6053c2a290032a267ec7c36f0ed8a56ffc6aff2";
    /// <summary>
    /// installWarning is static because Install clears it and FinalizeInstall sets it on the worker
    /// thread, and the UI completion handler reads it afterwards.
    /// </summary>
    TextBox directory; Label heading; Label hint; Label status; ProgressBar progress; static string installWarning = "";
    Button browse; Button next; bool working; bool complete;
    public ClientInstaller() {
        Text = "usm学习助手 · 用户端安装";
        ClientSize = new Size(640, 380);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        Font = new Font("Microsoft YaHei UI", 10F);
        BackColor = Color.White;
        heading = new Label(); heading.Text = "安装 usm学习助手"; heading.Font = new Font(Font.FontFamily, 21F, FontStyle.Bold); heading.SetBounds(32,24,580,44);
        hint = new Label(); hint.Text = "安装 Windows 客户端。注册账号并绑定本机设备码，再激活30天内测。\n模型在登录后按需下载；安装包不含任何课堂记录。"; hint.SetBounds(32,82,575,64);
        Label l = new Label(); l.Text = "安装目录"; l.SetBounds(32,166,140,25);
        directory = new TextBox(); directory.SetBounds(32,194,470,30); directory.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZENDERIA-Learning-Client");
        browse = new Button(); browse.Text="浏览…"; browse.SetBounds(516,192,90,32); browse.Click += delegate { using(FolderBrowserDialog f=new FolderBrowserDialog()){f.Description="选择用户客户端安装目录";f.SelectedPath=directory.Text;if(f.ShowDialog()==DialogResult.OK)directory.Text=SelectedFolder(f.SelectedPath);} };
        progress = new ProgressBar(); progress.SetBounds(32,250,574,20); progress.Minimum=0; progress.Maximum=100;
        status = new Label(); status.SetBounds(32,278,575,34); status.Text = "选择目录后点击安装。";
        next = new Button(); next.Text="安装"; next.BackColor=Color.FromArgb(36,102,209); next.ForeColor=Color.White; next.SetBounds(456,325,150,38); next.Click += delegate { if(complete){Launch(directory.Text);Close();}else StartInstall(); };
        Controls.AddRange(new Control[]{heading,hint,l,directory,browse,progress,status,next});
        // Blocks closing the window while the background install runs.
        FormClosing += delegate(object s,FormClosingEventArgs e){ if(working)e.Cancel=true; };
    }
    /// <summary>
    /// The folder is normalised on the UI thread first, so a malformed path re-enables the controls
    /// and shows its error without starting the worker.
    /// </summary>
    void StartInstall(){ working=true; directory.Enabled=browse.Enabled=next.Enabled=false; BackgroundWorker worker=new BackgroundWorker(); worker.WorkerReportsProgress=true; string root; try { root=InstallFolder(directory.Text); directory.Text=root; } catch(Exception e){ working=false; directory.Enabled=browse.Enabled=next.Enabled=true; status.Text="安装目录无效："+e.Message; return;}
        // ReportProgress hands each step to ProgressChanged on the UI thread, so the worker never
        // touches controls directly.
        worker.DoWork += delegate{ Install(root,delegate(int n,string t){ worker.ReportProgress(n,t);}, true); };
        worker.ProgressChanged += delegate(object s,ProgressChangedEventArgs e){ progress.Value=e.ProgressPercentage; status.Text=(string)e.UserState; };
        worker.RunWorkerCompleted += delegate(object s,RunWorkerCompletedEventArgs e){ working=false; if(e.Error!=null){status.Text="安装失败："+e.Error.Message;directory.Enabled=browse.Enabled=next.Enabled=true;}else{complete=true;heading.Text="安装完成";hint.Text="现在打开用户端，注册或登录你的账号。\n激活、续费与停用由统一管理后台控制。";status.Text=installWarning.Length>0?"安装完成 · 快捷方式未完全创建，可点击启动用户端":"100% · 安装完成";next.Text="启动用户端";next.Enabled=true;} };
        worker.RunWorkerAsync(); }
    /// <summary>
    /// The chosen folder is used as is only if it already holds a marker file or carries the
    /// default client folder name. Otherwise the default name is appended, so picking D:\Tools
    /// gives D:\Tools\ plus that name.
    /// </summary>
    static string SelectedFolder(string selected){ string full=Path.GetFullPath(selected); string trimmed=full.TrimEnd(Path.DirectorySeparatorChar); if(File.Exists(Path.Combine(full,"zenderia-client-install.marker"))||File.Exists(Path.Combine(full,"zenderia-client-installing.marker"))||string.Equals(Path.GetFileName(trimmed),"ZENDERIA-Learning-Client",StringComparison.OrdinalIgnoreCase)) return full; return Path.Combine(full,"ZENDERIA-Learning-Client"); }
    /// <summary>
    /// A bare drive such as "D:" gets a separator added, because GetFullPath on "D:" alone resolves
    /// against that drive's current directory. "D:\" then trims to "D:", matches the trimmed path
    /// root, and becomes D:\ plus the default folder name. A path like C:\Apps is returned
    /// unchanged.
    /// </summary>
    static string InstallFolder(string input) { input = input.Trim(); if(input.Length==2 && char.IsLetter(input[0]) && input[1]==':') input += Path.DirectorySeparatorChar; string root=Path.GetFullPath(input); string trimmed=root.TrimEnd(Path.DirectorySeparatorChar); if(string.Equals(trimmed, Path.GetPathRoot(root).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) return Path.Combine(root,"ZENDERIA-Learning-Client"); return root; }
    static Stream Payload() { return typeof(ClientInstaller).Assembly.GetManifestResourceStream("ZENDERIAPayload"); }
    /// <summary>
    /// A successful connect to local port 13200 aborts the install. Only a SocketException, meaning
    /// nothing accepted the connection, lets it continue.
    /// </summary>
    static void Install(string location, Action<int,string> report, bool shortcuts = false) { installWarning = ""; string root=InstallFolder(location).TrimEnd(Path.DirectorySeparatorChar); if(root==Path.GetPathRoot(root).TrimEnd(Path.DirectorySeparatorChar)) throw new Exception("请选择专用子文件夹。"); if(Directory.Exists(root) && Directory.GetFileSystemEntries(root).Length>0 && !File.Exists(Path.Combine(root,"zenderia-client-install.marker")) && !File.Exists(Path.Combine(root,"zenderia-client-installing.marker"))) throw new Exception("该目录已有其他文件，请选择新的文件夹。"); using(TcpClient c=new TcpClient()) { try { c.Connect("127.0.0.1",13200); throw new Exception("请先关闭正在运行的用户客户端。"); } catch(SocketException) { } }
        // The payload stream is read to its end here, so extraction opens a fresh stream below.
        report(1,"正在检查安装包…"); using(SHA256 sha=SHA256.Create()) using(Stream s=Payload()) if(BitConverter.ToString(sha.ComputeHash(s)).Replace("-","").ToLowerInvariant()!=Hash) throw new Exception("安装包损坏，请重新下载。");
        // 2147483648 bytes is 2 GiB, checked on the drive holding the target root.
        DriveInfo drive=new DriveInfo(Path.GetPathRoot(root)); if(drive.AvailableFreeSpace<2147483648L) throw new Exception("安装盘至少需要2GB可用空间。");
        // Every entry path is checked to stay under root before anything is written. The
        // installing marker is written before extraction, so an interrupted run leaves a non-empty
        // folder that a rerun still accepts. Entries with an empty Name are directories. Progress
        // runs from 5 to 95 with integer division: with 3 entries it reports 35, 65, then 95, and
        // repeated values are skipped.
        using(Stream s=Payload()) using(ZipArchive z=new ZipArchive(s,ZipArchiveMode.Read)) { foreach(ZipArchiveEntry e in z.Entries) { string path=Path.GetFullPath(Path.Combine(root,e.FullName)); if(!path.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new Exception("安装包路径无效。"); } Directory.CreateDirectory(root); File.WriteAllText(Path.Combine(root,"zenderia-client-installing.marker"),Version); int j=0, last=-1; foreach(ZipArchiveEntry e in z.Entries) { string path=Path.GetFullPath(Path.Combine(root,e.FullName)); if(e.Name.Length==0) Directory.CreateDirectory(path); else { Directory.CreateDirectory(Path.GetDirectoryName(path)); e.ExtractToFile(path,true);} int percent=5+(++j)*90/z.Entries.Count; if(percent!=last){ report(percent,"正在安装程序… "+percent+"%");last=percent;}} }
        FinalizeInstall(root, report, shortcuts); }
    /// <summary>
    /// Marker order matters: the finished marker is written before the installing marker is
    /// deleted, so the folder always carries one of the two.
    /// </summary>
    static void FinalizeInstall(string root, Action<int,string> report, bool shortcuts) { report(97,"正在完成配置…");
        File.WriteAllText(Path.Combine(root,"current.txt"),Version);
        File.WriteAllText(Path.Combine(root,"zenderia-client-install.marker"),Version);
        File.Delete(Path.Combine(root,"zenderia-client-installing.marker"));
        if(shortcuts){ report(98,"正在创建桌面入口…");
            // A failed shortcut script only records a warning in memory and in
            // install-warning.txt, and the install still succeeds.
            Process sc=Process.Start(new ProcessStartInfo("powershell.exe","-NoProfile -ExecutionPolicy Bypass -File \""+Path.Combine(root,"tools","Install-Shortcuts.ps1")+"\"") {UseShellExecute=false,CreateNoWindow=true}); sc.WaitForExit(); if(sc.ExitCode!=0){ installWarning="快捷方式未完全创建。可从安装目录打开 ZENDERIA-Launcher.exe。"; File.WriteAllText(Path.Combine(root,"install-warning.txt"),installWarning);}
        }
        // Unlike shortcuts, a failed uninstall registration fails the whole install, although the
        // files stay in place.
        Process p=Process.Start(new ProcessStartInfo("powershell.exe","-NoProfile -ExecutionPolicy Bypass -File \""+Path.Combine(root,"tools","Uninstall.ps1")+"\" -Register -Quiet -Root \""+root+"\"") {UseShellExecute=false,CreateNoWindow=true}); p.WaitForExit(); if(p.ExitCode!=0) throw new Exception("程序已安装，但卸载入口注册失败，请重新运行安装包修复。");
        report(100,"安装完成"); }
    static void Launch(string root){ Process.Start(new ProcessStartInfo(Path.Combine(root,"ZENDERIA-Launcher.exe")) {UseShellExecute=true,WorkingDirectory=root}); }
    [STAThread]
    static int Main(string[] args) {
        Application.EnableVisualStyles();
        // Exactly two arguments with either flag run a silent install without the form. The
        // collected progress lines or the exception text go to a file beside the executable, and
        // the exit code is 0 or 1.
        if(args.Length==2 && (args[0]=="--target" || args[0]=="--target-with-shortcuts")) try { List<string> steps=new List<string>(); Install(args[1], delegate(int n,string t){ steps.Add(n+" "+t); }, args[0]=="--target-with-shortcuts"); File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"install-progress.txt"),steps.ToArray()); return 0; } catch(Exception e) { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"install-error.txt"),e.ToString()); return 1; }
        Application.Run(new ClientInstaller()); return 0;
    }
}
