/*
 * Talks to the local billing service over a named pipe and turns its one-line JSON replies into
 * Installation, Recovery or ProfileState objects. ReadPacket is the shared path. It connects,
 * checks the pipe's owner and, where asked, the server process, sends one request, reads up to a
 * closing newline within one deadline and deserializes the text. Expected failures become an
 * object whose Error holds a short reason word instead of an exception. Callers then run Validate
 * or Valid against the local machine code and the clock before using a result, and Message maps
 * each reason to guidance for the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MelraVia
{
    internal sealed class Installation
    {
        /// <summary>
        /// Name of the main billing pipe. ReadPacket applies the service process checks, the long
        /// connect retry and the stopped report only to this name.
        /// </summary>
        internal const string Pipe = "MelraVia.Installation.v2";
        /// <summary>
        /// Account that must own the main pipe; Query passes it to Read as the required owner.
        /// </summary>
        internal static readonly SecurityIdentifier SystemOwner = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

        public string Code { get; set; }
        public string Mark { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// Checked and Next are Unix seconds: when the service last checked, and when the answer
        /// stops counting as fresh.
        /// </summary>
        public long Checked { get; set; }
        public long Next { get; set; }
        public Plan[] Access { get; set; }
        public bool Refreshed { get; set; }

        internal static Installation Failed(string reason)
        {
            return new Installation { Error = reason };
        }

        internal bool Confirmed
        {
            // Only an empty Error counts as confirmed. A null Error, which JavaScriptSerializer
            // leaves when the reply lacks the field, is not confirmed, and Validate rejects it as
            // invalid.
            get { return Error == ""; }
        }

        internal bool Current
        {
            get
            {
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // True only while Next is still ahead and every plan is either free or not yet
                // ended, and either unmetered or before its reset; an empty Access array passes.
                return Confirmed && now < Next && Access != null &&
                    Access.All(p => (p.Free == true || p.Ends > now) && (p.Metered == false || p.Reset > now));
            }
        }

        internal Plan Active
        {
            get
            {
                if (Access == null)
                    return null;
                // Sorts ascending by Free, so false comes before true, then puts a bundle plan
                // first among equals; null when there are no plans.
                return Access.OrderBy(p => p.Free).ThenByDescending(p => p.Product == "bundle").FirstOrDefault();
            }
        }

        /// <summary>
        /// Returns this object only when every check passes, otherwise a new failure object, so
        /// callers must use the returned value. local is the machine code the caller computed, and
        /// op is the query letter that produced the answer.
        /// </summary>
        internal Installation Validate(string local, char op)
        {
            // Transport and trust failures pass through with no data.
            if (Error == "service" || Error == "stopped" || Error == "untrusted")
                return Failed(Error);
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Service-reported errors keep only a retry time, and only if it falls within about
            // five minutes. With now 1000, Next 1200 is kept, but Next 1400 becomes 0.
            if (Error == "storage" || Error == "rejected" || Error == "conflict" || Error == "upgrade")
                return new Installation
                {
                    Error = Error,
                    Next = Next > now && Next <= now + 301 ? Next : 0
                };
            // A hardware error with no code is reported as is; with a code, the code must still
            // match local below.
            if (Error == "hardware" && string.IsNullOrEmpty(Code))
                return Failed("hardware");
            if (string.IsNullOrEmpty(local) || Code != local)
                return Failed("conflict");
            // Structural checks: Mark is 16 uppercase hex characters, there are at most two plans,
            // each plan is valid for Checked, Products are distinct and Checked is in range.
            // Checked 0 is allowed only with no plans.
            bool bad = Error == null || !Regex.IsMatch(Mark ?? "", @"\A[0-9A-F]{16}\z")
                || Access == null || Access.Length > 2 || Access.Any(p => p == null || !p.Valid(Checked))
                || Access.Select(p => p.Product).Distinct().Count() != Access.Length
                || Checked < 0 || Checked > 253402300799 || Checked == 0 && Access.Length > 0;
            if (bad)
                return Failed("invalid");
            // For a confirmed answer the clock must agree: Checked at most 600 s old or 300 s
            // ahead, Next within the next 301 s, and no paid plan ended or metered plan past its
            // reset.
            if (Confirmed && (Checked < now - 600 || Checked > now + 300 || Next <= now || Next > now + 301
                || Access.Any(p => p.Free == false && p.Ends <= now || p.Metered == true && p.Reset <= now)))
                return Failed("stale");
            // A confirmed F answer with no plans is accepted only when the service reports that it
            // refreshed.
            if (Confirmed && op == 'F' && !Refreshed && Access.Length == 0)
                return Failed("unconfirmed");
            return this;
        }

        internal static bool CanWait(byte[] request)
        {
            // Requests allowed to wait longer for the pipe: the single byte 82 or 83 (R or S), or
            // a 16-byte Packet request whose fourth byte is 1, meaning one built without change.
            return request.Length == 1 && (request[0] == 82 || request[0] == 83) ||
                request.Length == 16 && request[0] == 71 && request[1] == 76 && request[2] == 1 && request[3] == 1;
        }

        internal static async Task Connect(NamedPipeClientStream pipe, byte[] request, Func<bool> running)
        {
            try
            {
                // The first try waits 1.6 s. A timeout then gets one 14 s retry, but only for
                // requests CanWait allows and while running() still holds.
                await pipe.ConnectAsync(1600).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                if (!CanWait(request) || !running())
                    throw;
                await pipe.ConnectAsync(14000).ConfigureAwait(false);
            }
            catch (System.IO.IOException x) when (x.HResult == unchecked((int)0x80070079))
            {
                // This IOException code is handled like a timeout: same conditions, same single
                // retry.
                if (!CanWait(request) || !running())
                    throw;
                await pipe.ConnectAsync(14000).ConfigureAwait(false);
            }
        }

        internal static Task<Installation> Query(char op)
        {
            return Read(Pipe, SystemOwner, op);
        }

        [System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr OpenSCManager(string host, string db, int access);
        [System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr OpenService(IntPtr scm, string name, int access);
        [System.Runtime.InteropServices.DllImport("advapi32.dll")]
        private static extern bool QueryServiceStatusEx(IntPtr service, int level, [System.Runtime.InteropServices.Out] int[] info, int size, out int needed);
        [System.Runtime.InteropServices.DllImport("advapi32.dll")]
        private static extern bool CloseServiceHandle(IntPtr handle);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool GetNamedPipeServerProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out int pid);

        /// <summary>
        /// Returns the nine-int status block of the MelraViaBilling service. It returns null if the
        /// manager or service cannot be opened, the query fails or the first field is not 16. Both
        /// handles are closed on every path.
        /// </summary>
        internal static int[] MachineState()
        {
            IntPtr scm = OpenSCManager(null, null, 0x0001);
            if (scm == IntPtr.Zero) return null;
            try
            {
                IntPtr service = OpenService(scm, "MelraViaBilling", 0x0004);
                if (service == IntPtr.Zero) return null;
                try
                {
                    // Nine ints hold the status block that QueryServiceStatusEx fills; callers
                    // read index 1 as the current state and index 7 as the process id.
                    int[] info = new int[9];
                    int needed;
                    return QueryServiceStatusEx(service, 0, info, info.Length * 4, out needed) && info[0] == 16 ? info : null;
                }
                finally { CloseServiceHandle(service); }
            }
            finally { CloseServiceHandle(scm); }
        }

        private static bool MachineService(int pid)
        {
            int[] state = MachineState();
            // True only when the state is 4, the same value Connect treats as running, and the
            // service's process id equals the pipe server's pid.
            return state != null && state[1] == 4 && pid > 0 && state[7] == pid;
        }

        internal static async Task<Installation> Read(string name, SecurityIdentifier owner, char op,
            int expectedPid = 0)
        {
            // Only R, S and F are sent; any other letter fails without opening the pipe.
            if (op != 'R' && op != 'S' && op != 'F')
                return Failed("invalid");
            return await ReadPacket(name, owner, new[] { (byte)op }, Failed, expectedPid).ConfigureAwait(false);
        }

        /// <summary>
        /// failed builds the typed failure result, so one path serves both Installation and
        /// Recovery. expectedPid and trust add optional checks on the server process.
        /// </summary>
        internal static async Task<T> ReadPacket<T>(string name, SecurityIdentifier owner, byte[] request,
            Func<string, T> failed, int expectedPid = 0, Func<int, bool> trust = null) where T : class
        {
            // Limits the whole reply, and also serves as the serializer's length limit.
            const int maximum = 4096;
            try
            {
                using (var pipe = new NamedPipeClientStream(".", name, PipeAccessRights.ReadData |
                    PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes |
                    PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes |
                    PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize, PipeOptions.Asynchronous,
                    TokenImpersonationLevel.Anonymous, HandleInheritability.None))
                {
                    // The long connect retry is allowed only for the main pipe, and only while its
                    // service reports state 4.
                    await Connect(pipe, request, () => name == Pipe && MachineState()?[1] == 4).ConfigureAwait(false);
                    // The pipe's owner SID must match before anything is written; any other owner
                    // yields untrusted.
                    if (!owner.Equals(pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier))))
                        return failed("untrusted");
                    int pid = 0;
                    // The server pid is fetched only when some check needs it; for the main pipe
                    // it must be the billing service's own process.
                    if (name == Pipe || expectedPid != 0 || trust != null)
                    {
                        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out pid)
                            || name == Pipe && !MachineService(pid)
                            || expectedPid != 0 && pid != expectedPid
                            || trust != null && !trust(pid))
                            return failed("untrusted");
                    }
                    byte[] buffer = new byte[maximum];
                    const int deadline = 32000;
                    // One 32 s deadline, started before the write, covers all reads together
                    // rather than each read separately.
                    Task timeout = Task.Delay(deadline);
                    Task write = pipe.WriteAsync(request, 0, request.Length);
                    await write.ConfigureAwait(false);
                    int n = 0;
                    while (n < buffer.Length)
                    {
                        Task<int> read = pipe.ReadAsync(buffer, n, buffer.Length - n);
                        Task done = await Task.WhenAny(read, timeout).ConfigureAwait(false);
                        if (done != read)
                            return failed("service");
                        int read2 = await read.ConfigureAwait(false);
                        // End of stream before a newline leaves the loop and ends as invalid.
                        if (read2 == 0)
                            break;
                        n += read2;
                        // A reply ends when the last byte received is a newline; a buffer filled
                        // to 4096 bytes without one also ends as invalid.
                        if (buffer[n - 1] == '\n')
                        {
                            // This second check rejects a reply if the service stopped or changed
                            // process while answering.
                            if (name == Pipe && !MachineService(pid))
                                return failed("service");
                            // The throwing UTF-8 decoder makes malformed bytes raise an
                            // ArgumentException, which the catch below reports, rather than
                            // decoding them to replacement characters.
                            string text = new UTF8Encoding(false, true).GetString(buffer, 0, n - 1);
                            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer
                            {
                                MaxJsonLength = maximum,
                                RecursionLimit = 6
                            };
                            // A JSON null gives the invalid failure; parse errors land in the
                            // catch.
                            return serializer.Deserialize<T>(text) ?? failed("invalid");
                        }
                    }
                }
            }
            catch (Exception x) when (x is System.IO.IOException || x is UnauthorizedAccessException ||
                x is TimeoutException || x is System.Security.SecurityException ||
                x is OperationCanceledException || x is InvalidOperationException || x is ArgumentException ||
                x is OverflowException || x is FormatException || x is NotSupportedException)
            {
                // Service state 1 is reported as stopped; any other case, including a missing
                // service or another pipe, is reported as service.
                return failed(name == Pipe && MachineState()?[1] == 1 ? "stopped" : "service");
            }
            return failed("invalid");
        }

        /// <summary>
        /// Maps Error to the Russian text shown to the user. An empty Error gives the mark-checking
        /// hint, and null, invalid or any unlisted word fall to the default.
        /// </summary>
        internal string Message
        {
            get
            {
                switch (Error)
                {
                    case "":
                        return "Сверьте метку на сайте до перевода. Если код совпал у нескольких ПК, укажите свою метку.";
                    case "stopped":
                        return "Служба ГудСети остановлена. Запустите её в Windows и нажмите «Обновить».";
                    case "resumed":
                        return "Служба снова работает. Нажмите «Обновить», чтобы проверить регистрацию. До подтверждения не пользуйтесь прежней ссылкой.";
                    case "service":
                        return "Нет ответа от службы ГудСети на этом ПК. Проверьте запуск службы и учётную запись владельца.";
                    case "untrusted":
                        return "Не удалось подтвердить службу ГудСети. Проверьте установку приложения.";
                    case "storage":
                        return "Не платите повторно. Попросите администратора восстановить прежний ключ из резервной копии. Если копии нет, обратитесь в поддержку для сверки покупки.";
                    case "conflict":
                        return "Проверьте установку. После смены платы или утраты ключа сначала уточните перенос покупок.";
                    case "upgrade":
                        return "Обновите ГудСеть и нажмите «Обновить», чтобы проверить остаток. Ключ хранит служба.";
                    case "rejected":
                        return "Не пользуйтесь прежней ссылкой. Не платите повторно до сверки. Если вы подтвердили перенос, на новом ПК откройте раздел «Оплата» и нажмите «Обновить». В остальных случаях обратитесь в поддержку.";
                    case "hardware":
                        return "Код ПК недоступен. Проверьте доступ к сведениям об оборудовании и нажмите «Обновить».";
                    case "limited":
                        return "Слишком много запросов. Служба повторит проверку позже.";
                    case "offline":
                        return "Служба работает, но сервер не отвечает. Проверьте интернет. Служба повторит запрос автоматически.";
                    case "stale":
                        return "Проверка устарела. Нажмите «Обновить».";
                    case "unconfirmed":
                        return "Выбор не подтверждён. Служба проверяет состояние тарифа.";
                    case "free-conflict":
                        return "Не удалось включить бесплатное право. Уточните прежнее назначение.";
                    default:
                        return "Проверьте службу регистрации и время Windows. До подтверждения не переводите деньги.";
                }
            }
        }
    }

    /// <summary>
    /// Reply about moving purchases to a new PC; it is read through ReadPacket and checked by Valid
    /// before use.
    /// </summary>
    internal sealed class Recovery
    {
        public string State { get; set; }
        public string Code { get; set; }
        public string Mark { get; set; }
        public string Case { get; set; }
        public string Ticket { get; set; }
        public string Error { get; set; }
        public long Expires { get; set; }
        public bool Paid { get; set; }

        internal static Recovery Failed(string reason)
        {
            return new Recovery { Error = reason };
        }

        internal static bool Id(string s)
        {
            // A case or ticket id is exactly 32 lowercase hex digits; null is treated as empty and
            // fails.
            return Regex.IsMatch(s ?? "", @"\A[0-9a-f]{32}\z");
        }

        internal bool Active
        {
            get
            {
                return State == "pending" || State == "reviewed" || State == "accepted";
            }
        }

        internal bool Valid(string local)
        {
            // Requires an empty Error, the same machine code and a Mark of 16 uppercase hex
            // characters.
            if (Error != "" || string.IsNullOrEmpty(local) || Code != local ||
                !Regex.IsMatch(Mark ?? "", @"\A[0-9A-F]{16}\z"))
                return false;
            if (Active)
            {
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Active states need both ids and an expiry still ahead: up to 24 h plus 300 s for
                // pending, or 1200 s for reviewed or accepted. With now 0, a pending case allows
                // Expires up to 86700.
                return Id(Case) && Id(Ticket) && Expires > now &&
                    Expires <= now + (State == "pending" ? 24 * 3600 + 300 : 1200);
            }
            // Closed states must carry empty ids; any State not listed here or in Active is
            // rejected.
            return Case == "" && Ticket == "" &&
                (State == "none" || State == "cancelled" || State == "completed" || State == "expired");
        }

        internal static Task<Recovery> Read(string pipe, System.Security.Principal.SecurityIdentifier owner,
            char op, string ticket, int expectedPid = 0)
        {
            // O and T must come with an empty ticket, and A and C with a valid id. The request is
            // the letter plus ticket in ASCII, so A with an id is 33 bytes. No such request
            // qualifies for CanWait's long retry.
            if ((op != 'O' && op != 'T' || ticket != "") && ((op != 'A' && op != 'C') || !Id(ticket)))
                return Task.FromResult(Failed("invalid"));
            return Installation.ReadPacket(pipe, owner, Encoding.ASCII.GetBytes(op + ticket),
                Failed, expectedPid);
        }
    }

    /// <summary>
    /// One selectable channel; Catalogue requires a nonzero ID, a positive Revision and a name of 1
    /// to 20 letters or spaces.
    /// </summary>
    internal sealed class ChannelOption
    {
        public uint ID { get; set; }
        public long Revision { get; set; }
        public string Name { get; set; }
    }

    internal sealed class ProfileState
    {
        public string Error { get; set; }
        public string Reason { get; set; }
        public uint ID { get; set; }
        public long Revision { get; set; }
        public long Generation { get; set; }
        public bool Selected { get; set; }
        public bool Active { get; set; }
        public bool Edge { get; set; }
        public bool Ready { get; set; }
        public long Echoed { get; set; }
        public string Product { get; set; }
        public long Received { get; set; }
        public long Sent { get; set; }
        public bool Saved { get; set; }
        public bool Probed { get; set; }
        public ChannelOption[] Options { get; set; }

        internal bool Paid
        {
            get { return Product == "net" || Product == "bundle"; }
        }

        internal bool Blocked
        {
            get
            {
                // Every selection, flag, counter and option list is clear, and Reason is one of
                // four block words; Error is not checked.
                return ID == 0 && Revision == 0 && !Selected && !Ready && !Active && !Saved && !Probed && !Edge &&
                    Options == null && string.IsNullOrEmpty(Product) && Sent == 0 && Received == 0 && Echoed == 0 &&
                    (Reason == "delivery" || Reason == "withdrawn" || Reason == "recipient" || Reason == "storage");
            }
        }

        internal bool Empty
        {
            get
            {
                // Same clear fields as Blocked except the counters, with both Reason and Error set
                // to unconfigured.
                return ID == 0 && Revision == 0 && !Selected && !Ready && !Active && !Saved && !Probed && !Edge &&
                    Options == null && string.IsNullOrEmpty(Product) &&
                    Reason == "unconfigured" && Error == "unconfigured";
            }
        }

        internal bool Catalogue
        {
            get
            {
                // Options must hold one or two entries with distinct nonzero IDs, positive
                // revisions and names of 1 to 20 letters or spaces.
                if (Options == null || Options.Length < 1 || Options.Length > 2 || Options.Any(o =>
                    o == null || o.ID == 0 || o.Revision <= 0 || string.IsNullOrEmpty(o.Name) ||
                    o.Name.Length > 20 || o.Name.Any(c => !char.IsLetter(c) && c != ' ')) ||
                    Options.Select(o => o.ID).Distinct().Count() != Options.Length)
                    return false;
                // ID 0 means nothing is chosen, so no selection flag or revision may be set.
                // Otherwise the current ID and Revision must match one option exactly.
                return ID == 0 ? !Saved && !Selected && !Active && !Probed && Revision == 0 :
                    Options.Any(o => o.ID == ID && o.Revision == Revision);
            }
        }

        internal bool Valid
        {
            get
            {
                // A null Error or Reason, or an Echoed value outside 0 to 1048576, rejects the
                // state outright.
                if (Error == null || Reason == null || Echoed < 0 || Echoed > 1048576)
                    return false;
                // The state must take one recognised shape: a chosen channel, a paid catalogue,
                // Empty, Blocked, or an unselected quota or denied refusal.
                if (!(ID > 0 && Revision > 0 || Paid && Catalogue || Empty || Blocked ||
                    !Selected && (Reason == "quota" || Reason == "denied")))
                    return false;
                // Ready requires a selected edge with a positive Generation and an empty Reason.
                if (Ready && !(Selected && Edge && Generation > 0 && Reason == ""))
                    return false;
                // Paid: Active must equal Ready, and 0 <= Received <= Sent <= 16384. Active needs
                // Received > 0 and Echoed 0. Inactive needs Sent 0, with Echoed 16384 when Reason
                // is complete and 0 otherwise.
                if (Paid)
                    return Active == Ready && Received >= 0 && Received <= Sent && Sent <= 16384 &&
                        (Active
                            ? Received > 0 && Echoed == 0
                            : Sent == 0 && (Reason == "complete" ? Echoed == 16384 : Echoed == 0));
                // Unpaid: Product must be empty. Ready needs Active or Echoed at its 1048576
                // maximum, and not Ready needs Active false and Echoed 0.
                return string.IsNullOrEmpty(Product) && (Ready
                    ? Active || Echoed == 1048576
                    : !Active && Echoed == 0);
            }
        }

        /// <summary>
        /// Builds the 16-byte G L 1 request that CanWait recognises; bytes 4 to 15 stay zero unless
        /// the op carries an id.
        /// </summary>
        internal byte[] Packet(bool change, byte op = 0)
        {
            var request = new byte[16];
            request[0] = (byte)'G';
            request[1] = (byte)'L';
            request[2] = 1;
            // An explicit op wins. Otherwise the op is 1 for a read without change, 5 when Ready
            // and 3 when not.
            request[3] = op != 0 ? op : !change ? (byte)1 : Ready ? (byte)5 : (byte)3;
            if (request[3] == 3 || request[3] == 7)
            {
                // Ops 3 and 7 carry ID big-endian in bytes 4 to 7 and Revision big-endian in bytes
                // 8 to 15, so ID 5 becomes 00 00 00 05. The int cast keeps the bit pattern of
                // large uint IDs.
                BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder((int)ID)).CopyTo(request, 4);
                BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder(Revision)).CopyTo(request, 8);
            }
            return request;
        }
    }
}
