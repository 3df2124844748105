/*
 * Runs a small Windows Forms tool that maps four drive letters to shares on two file servers and
 * keeps the credentials Windows uses for them. Each button hands its work to RunBg, which runs it
 * on a background thread while the main controls are disabled, and the work reports back through
 * UiStatus and Ui, which marshal onto the UI thread. Connect tests TCP reachability, checks the
 * password with a short-lived connection to the first server, stores credentials with cmdkey for
 * both servers, maps the drives and saves the login to a per-user file. Refresh and the startup
 * check reuse the reachability test, and the diagnostic report combines adapter addresses,
 * reachability and the tail of a local log.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Text;

namespace BrisaVo
{
    static class Program
    {
        /// <summary>
        /// WinForms and the Clipboard call in OnDiag need the UI thread to be single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }

    public class MainForm : Form
    {
        /// <summary>
        /// Drive letters double as share names: each letter L is mapped to the share named L on its
        /// host. Their order sets the order of MapAll's progress messages and its result lines.
        /// </summary>
        private static readonly string[] Letters = new string[] { "G", "E", "H", "N" };
        // Адреса файловых серверов: по умолчанию офисные, переменными BRISAVO_SERVER1/2 — другие
        static string Server1 = Environment.GetEnvironmentVariable("BRISAVO_SERVER1") ?? "192.168.1.50";
        static string Server2 = Environment.GetEnvironmentVariable("BRISAVO_SERVER2") ?? "192.168.1.51";

        // --- UI ---
        Label lblWho, lblStatus, lblResult, lblUser, lblPass;
        TextBox txtUser; TextBox txtPass; CheckBox chkShowPass;
        /// <summary>
        /// SetBusy disables only the first four of these buttons, so Help, Diagnostics and VPN stay
        /// usable while an operation runs.
        /// </summary>
        Button btnConnect, btnRefresh, btnDisconnect, btnCheck, btnHelp, btnDiag, btnVpn;
        int busyCount; // сколько фоновых операций ещё идёт (меняется только в UI-потоке)

        public MainForm()
        {
            Text = "Рабочие диски — ООО «Пример»";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(470, 414);
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.FromArgb(246, 248, 250);

            var title = new Label { Text = "Подключение рабочих дисков",
                Font = new Font("Segoe UI", 13F, FontStyle.Bold),
                ForeColor = Color.FromArgb(31, 58, 95) };
            title.SetBounds(16, 12, 438, 26);
            Controls.Add(title);

            lblWho = new Label();
            lblWho.SetBounds(16, 42, 438, 18);
            lblWho.ForeColor = Color.FromArgb(90, 90, 90);
            lblWho.Text = "Вход не выполнен";
            Controls.Add(lblWho);

            lblStatus = new Label();
            lblStatus.SetBounds(16, 64, 438, 40);
            lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            lblStatus.BackColor = Color.FromArgb(238, 241, 244);
            lblStatus.Padding = new Padding(8, 0, 8, 0);
            lblStatus.Text = "Проверяю связь…";
            Controls.Add(lblStatus);

            lblUser = new Label { Text = "Логин" };
            lblUser.SetBounds(16, 110, 200, 18);
            Controls.Add(lblUser);
            txtUser = new TextBox();
            txtUser.SetBounds(16, 129, 438, 24);
            Controls.Add(txtUser);

            lblPass = new Label { Text = "Пароль" };
            lblPass.SetBounds(16, 158, 200, 18);
            Controls.Add(lblPass);
            txtPass = new TextBox();
            txtPass.SetBounds(16, 177, 438, 24);
            txtPass.UseSystemPasswordChar = true;
            Controls.Add(txtPass);

            chkShowPass = new CheckBox { Text = "Показать пароль" };
            chkShowPass.SetBounds(16, 205, 200, 20);
            chkShowPass.CheckedChanged += delegate { txtPass.UseSystemPasswordChar = !chkShowPass.Checked; };
            Controls.Add(chkShowPass);

            btnConnect = MakeButton("Подключить диски", 16, 232, 155, 30, true);
            btnConnect.Click += OnConnect;
            Controls.Add(btnConnect);
            btnRefresh = MakeButton("Обновить доступы", 179, 232, 155, 30, false);
            btnRefresh.Click += OnRefresh;
            Controls.Add(btnRefresh);
            btnDisconnect = MakeButton("Отключить диски", 16, 268, 155, 30, false);
            btnDisconnect.Click += OnDisconnect;
            Controls.Add(btnDisconnect);
            btnCheck = MakeButton("Проверить связь", 179, 268, 155, 30, false);
            btnCheck.Click += OnCheck;
            Controls.Add(btnCheck);

            lblResult = new Label();
            lblResult.SetBounds(16, 304, 438, 46);
            lblResult.TextAlign = ContentAlignment.TopLeft;
            Controls.Add(lblResult);

            // Кнопка «Справка»
            btnHelp = MakeButton("❓ Справка", 16, 358, 105, 30, false);
            btnHelp.Click += OnHelp;
            Controls.Add(btnHelp);

            // «Диагностика» — собирает всё для администратора, кладёт в буфер и файл
            btnDiag = MakeButton("🛟 Диагностика", 127, 358, 130, 30, false);
            btnDiag.Click += OnDiag;
            Controls.Add(btnDiag);

            // «Установить VPN» — показывается, только когда нет связи с сервером
            btnVpn = MakeButton("⬇ Установить VPN", 263, 358, 191, 30, false);
            btnVpn.Visible = false;
            btnVpn.Click += OnVpn;
            Controls.Add(btnVpn);

            // Pressing Enter in either text box starts a connect.
            AcceptButton = btnConnect;

            // Старт: подтянуть логин из файла, показать текущего пользователя и проверить связь
            Shown += delegate
            {
                // The login is filled in only when a saved one exists, so text already typed is
                // never overwritten with an empty value.
                string saved = LoadUser();
                if (!string.IsNullOrEmpty(saved)) txtUser.Text = saved;
                UpdateWho();
                // Runs from Shown on the UI thread, which RunBg needs because it changes busyCount
                // directly.
                RunBg(CheckWork);
            };
        }

        /// <summary>
        /// Only "G" lives on the first server; every other letter, including an unknown one, goes
        /// to the second.
        /// </summary>
        static string HostIp(string l) { return l == "G" ? Server1 : Server2; }

        static Button MakeButton(string text, int x, int y, int w, int h, bool primary)
        {
            Button b = new Button();
            b.Text = text;
            b.SetBounds(x, y, w, h);
            if (primary)
            {
                b.BackColor = Color.FromArgb(31, 111, 235);
                b.ForeColor = Color.White;
                b.FlatStyle = FlatStyle.Flat;
            }
            return b;
        }

        // ---------------- persistence ----------------

        static string CfgDir()
        {
            // Every persistence helper goes through here, so the per-user folder is recreated on
            // demand if it was deleted.
            string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrisaVo");
            Directory.CreateDirectory(d);
            return d;
        }
        static void SaveUser(string u)
        {
            try { File.WriteAllText(Path.Combine(CfgDir(), "user.cfg"), u); } catch { }
        }
        static string LoadUser()
        {
            try
            {
                string f = Path.Combine(CfgDir(), "user.cfg");
                // Trimming strips a trailing newline if the file was edited by hand; a missing
                // file or any read error gives "", which callers treat as not logged in.
                return File.Exists(f) ? File.ReadAllText(f).Trim() : "";
            }
            catch { return ""; }
        }

        // Тихий диагностический журнал (без паролей): в %appdata%\BrisaVo\log.txt
        static void Log(string m)
        {
            // Write errors are swallowed so logging can never break an operation. Only statuses,
            // exceptions and command output are logged, never the command lines that carry the
            // password.
            try { File.AppendAllText(Path.Combine(CfgDir(), "log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + m + "\r\n"); }
            catch { }
        }
        static string RecentLog(int n)
        {
            try
            {
                string[] lines = File.ReadAllLines(Path.Combine(CfgDir(), "log.txt"));
                int start = Math.Max(0, lines.Length - n);
                return string.Join("\r\n", lines, start, lines.Length - start);
            }
            catch { return "(журнал пуст)"; }
        }

        void UpdateWho()
        {
            string u = LoadUser();
            // Shows the login from the saved file, not the text box, so it only changes after a
            // successful password check in ConnectWork.
            lblWho.Text = string.IsNullOrEmpty(u) ? "Вход не выполнен" : "Вы авторизованы как: " + u;
        }

        // ------------------------------ UI helpers ---------------------------

        void RunBg(ThreadStart work)
        {
            // Must be called on the UI thread: the counter is raised here and lowered through Ui,
            // so both changes happen on the same thread.
            busyCount++; SetBusy(true);
            Thread t = new Thread(delegate()
            {
                try { work(); }
                catch (Exception ex)
                {
                    Log("EXCEPTION " + ex);
                    // An unexpected exception ends the operation but still reaches the user as a
                    // red status, and the full stack trace goes only to the log.
                    UiStatus("Ошибка: " + ex.Message + " (нажмите «Диагностика» и отправьте администратору)", Kind.Bad);
                }
                // Buttons come back only when the last running operation ends, so a report taken
                // during a connect does not unlock them mid-operation.
                finally { Ui(delegate { if (--busyCount == 0) SetBusy(false); }); }
            });
            t.IsBackground = true;
            t.Start();
        }

        void SetBusy(bool busy)
        {
            btnConnect.Enabled = !busy; btnRefresh.Enabled = !busy; btnDisconnect.Enabled = !busy; btnCheck.Enabled = !busy;
            txtUser.Enabled = !busy; txtPass.Enabled = !busy; chkShowPass.Enabled = !busy;
            UseWaitCursor = busy;
        }

        void Ui(MethodInvoker a)
        {
            // Invoke is synchronous, so a worker calling Ui waits until the delegate has run;
            // ConnectWork relies on this to read the text boxes before using them.
            if (InvokeRequired) Invoke(a);
            else a();
        }

        void ShowVpn(bool b) { Ui(delegate { btnVpn.Visible = b; }); }

        enum Kind { Ok, Bad, Neutral }

        void UiStatus(string text, Kind k)
        {
            // Every status is logged before display, which is what fills the "recent events" part
            // of the diagnostic report.
            Log("STATUS " + text);
            Ui(delegate
            {
                lblStatus.Text = text;
                if (k == Kind.Ok) lblStatus.BackColor = Color.FromArgb(227, 246, 232);
                else if (k == Kind.Bad) lblStatus.BackColor = Color.FromArgb(253, 236, 234);
                else lblStatus.BackColor = Color.FromArgb(238, 241, 244);
            });
        }

        // ------------------------------ Network ------------------------------

        // Локальные IPv4 адреса (без loopback)
        static List<string> LocalIPs()
        {
            List<string> ips = new List<string>();
            try
            {
                // Only interfaces that are up, and only their IPv4 non-loopback addresses, are
                // collected. An exception partway through returns whatever was gathered before it.
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
                        if (ua.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            string s = ua.Address.ToString();
                            if (!s.StartsWith("127.")) ips.Add(s);
                        }
                }
            }
            catch { }
            return ips;
        }
        static bool HasTunnel() { return LocalIPs().Exists(delegate(string x) { return x.StartsWith("10.8.0."); }); }
        static bool HasOfficeLocal() { return LocalIPs().Exists(delegate(string x) { return x.StartsWith("192.168.1."); }); }

        static bool TcpOk(string ip)
        {
            try
            {
                using (TcpClient c = new TcpClient())
                {
                    // Port 445 is the SMB file-sharing port, so this tests the service the drives
                    // need, not just ping.
                    IAsyncResult a = c.BeginConnect(ip, 445, null, null);
                    // A connect that neither succeeds nor fails within 3 seconds counts as
                    // unreachable; a refused connection throws from EndConnect and lands in the
                    // catch.
                    if (!a.AsyncWaitHandle.WaitOne(3000, false)) return false;
                    c.EndConnect(a);
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The second server is tried only when the first fails, so an unreachable network costs up
        /// to about 6 seconds.
        /// </summary>
        static bool ServerReachable() { return TcpOk(Server1) || TcpOk(Server2); }

        // Аргумент командной строки в кавычках (кавычки и обратные слеши экранируются)
        static string Arg(string v)
        {
            // Follows the usual Windows argument-quoting rules: backslashes are held in bs until
            // the next character shows whether they precede a quote. For a\"b the quote gets 1*2+1
            // = 3 backslashes, giving "a\\\"b"; a lone backslash before an ordinary character is
            // copied once. Null becomes "".
            StringBuilder sb = new StringBuilder("\"");
            int bs = 0;
            foreach (char c in v ?? "")
            {
                if (c == '\\') { bs++; continue; }
                if (c == '"') { sb.Append('\\', bs * 2 + 1); sb.Append('"'); }
                else { sb.Append('\\', bs); sb.Append(c); }
                bs = 0;
            }
            // Trailing backslashes are doubled so they do not escape the closing quote: dir\
            // becomes "dir\\".
            sb.Append('\\', bs * 2);
            sb.Append('"');
            return sb.ToString();
        }

        // Запуск процесса без всплывающего чёрного окна консоли
        static int RunHidden(string exe, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe, args);
            psi.CreateNoWindow = true; psi.UseShellExecute = false; psi.WindowStyle = ProcessWindowStyle.Hidden;
            using (Process p = Process.Start(psi))
            {
                // A command still running after 20 seconds is killed and reported as -1, which
                // callers treat like any other failure.
                if (!p.WaitForExit(20000)) { try { p.Kill(); } catch { } return -1; }
                return p.ExitCode;
            }
        }

        // Запуск с перехватом вывода (чтобы понять причину отказа net use)
        static RunResult RunCapture(string exe, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe, args);
            psi.CreateNoWindow = true; psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            RunResult rr = new RunResult();
            using (Process p = Process.Start(psi))
            {
                // Both streams are read in the background, so a full error stream cannot stall the
                // command and the 20-second wait applies even when it hangs.
                Task<string> so = p.StandardOutput.ReadToEndAsync();
                Task<string> se = p.StandardError.ReadToEndAsync();
                // After a timeout each stream gets at most one more second to finish; whatever
                // arrived is kept for the log, and Code is -1.
                if (!p.WaitForExit(20000)) { try { p.Kill(); } catch { } rr.Code = -1; rr.Output = (so.Wait(1000) ? so.Result : "") + (se.Wait(1000) ? se.Result : ""); return rr; }
                rr.Code = p.ExitCode; rr.Output = so.Result + se.Result;
            }
            return rr;
        }

        // Проверка пароля: 0 — верен; 1 — неверный пароль; 2 — нет связи/техошибка
        static int AuthCheck(string user, string pass)
        {
            // Opens a connection to the first server's IPC$ share with the given credentials only
            // to see whether Windows accepts them; no drive is mapped. Only the first server is
            // asked.
            RunResult rr = RunCapture("net", "use \\\\" + Server1 + "\\IPC$ /user:" + Arg(user) + " " + Arg(pass));
            // The test connection is always removed, success or not, so it leaves no session
            // behind.
            RunHidden("net", "use \\\\" + Server1 + "\\IPC$ /delete /y");
            if (rr.Code == 0) return 0;
            Log("AUTH fail code=" + rr.Code + " out=" + rr.Output.Replace("\r", " ").Replace("\n", " "));
            string o = rr.Output;
            // Any of these error numbers in the output marks the credentials themselves as
            // rejected; anything else, including a timeout with empty output, counts as a network
            // or system failure.
            if (o.Contains("1326") || o.Contains("1327") || o.Contains("1330") || o.Contains("1331") || o.Contains("1909"))
                return 1; // неверный пароль / заблокирован
            return 2;     // сетевая/системная — пароль не спрашивать
        }

        static void StoreCred(string target, string user, string pass)
        {
            // Stores the login in Windows' credential store for the server address, so later
            // mappings and RefreshWork can reach the shares without passing a password.
            RunHidden("cmdkey", "/add:" + target + " /user:" + Arg(user) + " /pass:" + Arg(pass));
        }

        static bool MapDrive(string letter, string host)
        {
            // No credentials are passed here, so the mapping uses whatever Windows holds for the
            // host, normally the entries StoreCred added. /persistent:yes makes the drive come
            // back at next logon.
            RunResult rr = RunCapture("net", "use " + letter + ": \\\\" + host + "\\" + letter + " /persistent:yes");
            if (rr.Code != 0) Log("map " + letter + " FAIL code=" + rr.Code + " out=" + rr.Output.Replace("\r", " ").Replace("\n", " "));
            return rr.Code == 0;
        }

        static void RemoveDrive(string letter)
        {
            // Failure is ignored, so removing a letter that is not mapped is harmless.
            RunHidden("net", "use " + letter + ": /delete /y");
        }

        void CleanupSessions()
        {
            // Drops the drive mappings and any remaining server connections, so the next password
            // check and mapping start with no existing sessions to either server.
            foreach (string l in Letters) RemoveDrive(l);
            RunHidden("net", "use \\\\" + Server1 + " /delete /y");
            RunHidden("net", "use \\\\" + Server2 + " /delete /y");
        }

        int MapAll()
        {
            int ok = 0;
            string detail = "";
            foreach (string l in Letters)
            {
                UiStatus("Подключаю диск " + l + " …", Kind.Neutral);
                bool good = MapDrive(l, HostIp(l));
                // A failed letter is skipped, not fatal: the loop always tries all four and
                // returns how many succeeded, from 0 to 4.
                if (good) { ok++; detail += "   " + l + ":  подключён\r\n"; }
                else detail += "   " + l + ":  нет доступа — пропущен\r\n";
                // Runs synchronously, so the label shows the running list after each letter.
                Ui(delegate { lblResult.Text = detail; });
            }
            return ok;
        }

        // Немедленное сообщение о причине отсутствия связи
        void ReportNoConnection()
        {
            List<string> ips = LocalIPs();
            bool hasTun = ips.Exists(delegate (string x) { return x.StartsWith("10.8.0."); });
            bool hasOffice = ips.Exists(delegate (string x) { return x.StartsWith("192.168.1."); });
            // The tunnel adapter and a local address in the office range at the same time, with
            // the server unreachable, point to a subnet clash; installing a VPN would not help, so
            // its button is hidden.
            if (hasTun && hasOffice)
            {
                Log("CONFLICT subnet: tunnel up + local 192.168.1.x + server unreachable. IPs=" + string.Join(",", ips.ToArray()));
                ShowVpn(false);
                UiStatus("Конфликт сетей: ваша домашняя сеть тоже 192.168.1.x — из-за этого VPN не достаёт до сервера. Нажмите «Диагностика» и отправьте администратору.", Kind.Bad);
            }
            else
            {
                // In every other unreachable case the VPN button is offered.
                ShowVpn(true);
                UiStatus("Нет связи. Из дома — включите VPN (WireGuard) кнопкой ниже; в офисе — проверьте сеть.", Kind.Bad);
            }
        }

        // ------------------------------ Flows --------------------------------

        void CheckWork()
        {
            UiStatus("Проверяю связь…", Kind.Neutral);
            if (ServerReachable()) { ShowVpn(false); UiStatus("Связь с сервером есть. Введите логин и пароль, затем «Подключить диски».", Kind.Ok); }
            else { ReportNoConnection(); }
        }

        void ConnectWork()
        {
            string user = null, pass = null;
            // Text boxes belong to the UI thread, so their values are copied there; the login is
            // trimmed but the password is taken exactly as typed.
            Ui(delegate { user = txtUser.Text.Trim(); pass = txtPass.Text; });
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass))
            { UiStatus("Введите логин и пароль.", Kind.Bad); return; }

            UiStatus("Проверяю связь…", Kind.Neutral);
            if (!ServerReachable()) { ReportNoConnection(); return; }
            ShowVpn(false);

            UiStatus("Проверяю логин и пароль…", Kind.Neutral);
            // Must run before AuthCheck, so the test connection is not mixed up with a session
            // opened earlier under another login.
            CleanupSessions(); // не мешаем сохранённой сессии другого пользователя
            int auth = AuthCheck(user, pass);
            if (auth == 1) { UiStatus("Неверный логин или пароль.", Kind.Bad); return; }
            if (auth == 2) { UiStatus("Не удалось проверить данные — проверьте VPN/связь. Если повторяется — «Диагностика».", Kind.Bad); return; }

            // Учётка верна: запоминаем и подключаем
            StoreCred(Server1, user, pass);
            // Credentials are stored before MapAll because MapDrive itself passes none.
            StoreCred(Server2, user, pass);
            int ok = MapAll();
            // The login is saved even when no drive mapped, because the password was confirmed by
            // AuthCheck.
            SaveUser(user);
            Ui(delegate { UpdateWho(); });

            if (ok > 0) UiStatus("Готово! Подключено дисков: " + ok + ". Откройте «Этот компьютер».", Kind.Ok);
            else UiStatus("Логин верный, но доступных дисков нет (обратитесь к администратору).", Kind.Bad);
        }

        void RefreshWork()
        {
            // Uses only the saved login, never the text boxes, and relies on credentials stored by
            // an earlier connect; a changed password shows up as zero mapped drives.
            string user = LoadUser();
            if (string.IsNullOrEmpty(user))
            { UiStatus("Сначала выполните вход: введите логин и пароль и нажмите «Подключить диски».", Kind.Bad); return; }

            UiStatus("Проверяю связь…", Kind.Neutral);
            if (!ServerReachable()) { ReportNoConnection(); return; }
            ShowVpn(false);

            UiStatus("Обновляю доступы…", Kind.Neutral);
            CleanupSessions();
            int ok = MapAll();
            if (ok > 0) UiStatus("Обновлено! Сейчас доступно дисков: " + ok + ".", Kind.Ok);
            else UiStatus("Не удалось обновить. Возможно, изменился пароль — выполните вход заново.", Kind.Bad);
        }

        void DisconnectWork()
        {
            // Only the drive letters are removed; stored credentials and the saved login stay, so
            // Refresh can map again without a password.
            foreach (string l in Letters) RemoveDrive(l);
            Ui(delegate { lblResult.Text = ""; });
            UiStatus("Диски отключены.", Kind.Neutral);
        }

        // Сбор диагностики для администратора (без паролей)
        string DiagReport()
        {
            List<string> ips = LocalIPs();
            bool hasTun = ips.Exists(delegate (string x) { return x.StartsWith("10.8.0."); });
            bool hasOffice = ips.Exists(delegate (string x) { return x.StartsWith("192.168.1."); });
            // Performs a live reachability test, so building the report can take several seconds
            // on a dead network.
            bool srv = ServerReachable();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("=== Диагностика «Рабочие диски» ===");
            sb.AppendLine("Время: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("Пользователь (логин): " + (LoadUser() == "" ? "—" : LoadUser()));
            sb.AppendLine("Компьютер / Windows-польз.: " + Environment.MachineName + " / " + Environment.UserName);
            sb.AppendLine("ОС: " + Environment.OSVersion);
            sb.AppendLine("Локальные IP-адреса: " + (ips.Count == 0 ? "—" : string.Join(", ", ips.ToArray())));
            sb.AppendLine("VPN-туннель (10.8.0.x): " + (hasTun ? "есть" : "нет"));
            sb.AppendLine("Локальная сеть 192.168.1.x: " + (hasOffice ? "да" : "нет"));
            sb.AppendLine("Сервер " + Server1 + " / " + Server2 + " доступен: " + (srv ? "да" : "НЕТ"));
            // Same test as ReportNoConnection, repeated here so the administrator sees it even if
            // the user never pressed Connect.
            sb.AppendLine("Похоже на конфликт подсетей: " + (hasTun && hasOffice && !srv ? "ВЕРОЯТНО (дом 192.168.1.x = офис 192.168.1.x)" : "нет"));
            sb.AppendLine();
            sb.AppendLine("--- последние события ---");
            // The report holds no password: statuses and command output are the only logged
            // content.
            sb.AppendLine(RecentLog(25));
            return sb.ToString();
        }

        void OnDiag(object s, EventArgs e)
        {
            // Runs through RunBg like the other actions; its button is not disabled, so it can
            // overlap a connect, which busyCount accounts for.
            RunBg(delegate
            {
                string rep = DiagReport();
                string p = Path.Combine(CfgDir(), "диагностика.txt");
                // A failed file write is ignored; the clipboard copy still happens.
                try { File.WriteAllText(p, rep); } catch { }
                // The clipboard needs a single-threaded apartment thread, and the worker is not
                // one, so the call is moved to the UI thread.
                Ui(delegate { try { Clipboard.SetText(rep); } catch { } });
                UiStatus("Диагностика скопирована в буфер — вставьте в сообщение администратору. Файл: " + p, Kind.Ok);
            });
        }

        void OnHelp(object s, EventArgs e)
        {
            // Opening a link is not run in the background and any failure to launch a browser is
            // ignored.
            try { Process.Start("https://disks-help.example/"); } catch { }
        }

        void OnVpn(object s, EventArgs e)
        {
            try { Process.Start("https://www.wireguard.com/install/"); } catch { }
        }

        // Результат запуска процесса с перехватом вывода
        class RunResult { public int Code; public string Output; }

        /// <summary>
        /// All four actions share RunBg, so each disables the main controls until every running
        /// operation has finished.
        /// </summary>
        void OnConnect(object s, EventArgs e) { RunBg(ConnectWork); }
        void OnRefresh(object s, EventArgs e) { RunBg(RefreshWork); }
        void OnDisconnect(object s, EventArgs e) { RunBg(DisconnectWork); }
        void OnCheck(object s, EventArgs e) { RunBg(CheckWork); }
    }
}
