/*
 * Reads passings from a timing decoder over UDP, checks each one, appends it to a CSV journal and
 * acknowledges it only after the write has been flushed to storage. Datagrams go from Capture's
 * background receive loop into Framer, which cuts them into '<'...'>' frames, then through the
 * protocol's TryParse into Capture.Frame, which numbers, stores and ACKs each passing. The public
 * methods and the receiver thread share all Capture state, guarded by one lock object. The
 * expected call order is Connect, Start, optionally Stop, then Disconnect or Dispose; Export works
 * while a journal is open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TimeReader
{
    /// <summary>
    /// One decoded passing; every field stays as the text captured from the frame.
    /// </summary>
    public sealed class Passing
    {
        /// <summary>
        /// One-based position in the session, assigned by Capture.Frame, not by the parser.
        /// </summary>
        public int Index;
        public string Channel, Time, Transponder, Level, Seen, Battery, Received;
        /// <summary>
        /// Order matches Capture.Headers column by column, so a row and its header line up in the
        /// CSV.
        /// </summary>
        public string[] Fields() { return new[] { Index.ToString(CultureInfo.InvariantCulture), Channel, Time, Transponder, Level, Seen, Battery, Received }; }
    }

    public static class DecoderProtocols
    {
        public static readonly string[] Names = { "Chronelec" };

        /// <summary>
        /// Matching is exact and case-sensitive; any name other than those in Names throws
        /// ArgumentException.
        /// </summary>
        public static IDecoderProtocol Create(string name)
        {
            if (name == "Chronelec")
                return new ChronelecProtocol();

            throw new ArgumentException("Protocole non disponible : " + name);
        }
    }

    public sealed class ChronelecProtocol : IDecoderProtocol
    {
        /// <summary>
        /// Groups: 1 channel, 2 six-digit transponder, 3 time as HH:MM'SS"mmm, 4 level, 5 seen
        /// count, 6 battery 0 to 3, 7 four-digit checksum.
        /// </summary>
        private static readonly Regex Pattern = new Regex(
            "^<([A-Z0-9]{3}) ([0-9]{6}) ([0-9]{2}:[0-5][0-9]'[0-5][0-9]\"[0-9]{3}) ([0-9]{2}) ([0-9]{2}) ([0-3]) ([0-9]{4})>$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Each command property builds a new array on every read, so a caller that changes the
        /// returned bytes cannot alter later commands.
        /// </summary>
        public byte[] Start { get { return new byte[] { 27, 0x07 }; } }
        public byte[] Stop { get { return new byte[] { 27, 0x13, 92 }; } }
        public byte[] Ack { get { return new byte[] { 27, 17 }; } }
        public byte[] Repeat { get { return new byte[] { 27, 18 }; } }

        public bool TryParse(string frame, out Passing p)
        {
            p = null;
            // 38 is '<' plus a 32-character body plus 4 checksum digits plus '>'; any other length
            // is rejected before the regex runs.
            if (frame.Length != 38) return false;
            Match m = Pattern.Match(frame);
            // A seen field of "00" is refused even when the frame is otherwise well-formed.
            if (!m.Success || m.Groups[5].Value == "00") return false;
            int sum = 0;
            // Adds the character codes of the 32 body characters between '<' and the checksum, so
            // a single changed character changes the total.
            for (int i = 1; i <= 32; i++) sum += (byte)frame[i];
            if (sum != int.Parse(m.Groups[7].Value, CultureInfo.InvariantCulture)) return false;
            p = new Passing { Channel = m.Groups[1].Value, Transponder = m.Groups[2].Value, Time = m.Groups[3].Value, Level = m.Groups[4].Value, Seen = m.Groups[5].Value, Battery = m.Groups[6].Value };
            return true;
        }
    }

    /// <summary>
    /// Keeps a partial frame in its buffer between Feed calls, so a frame split across two
    /// datagrams is still joined.
    /// </summary>
    public sealed class Framer
    {
        private readonly StringBuilder buffer = new StringBuilder();
        public void Feed(byte[] data, Action<string> frame, Action nack)
        {
            foreach (byte b in data)
            {
                // Byte 0x07 is never stored; it only triggers the nack callback, even in the
                // middle of a frame.
                if (b == 0x07) { nack(); continue; }
                // A '<' always starts a new frame and drops any unfinished one, so a lost '>'
                // costs only that frame.
                if (b == (byte)'<') { buffer.Clear(); buffer.Append('<'); continue; }
                // Bytes outside a frame are skipped until the next '<'.
                if (buffer.Length == 0) continue;
                buffer.Append((char)b);
                if (b == (byte)'>') { string f = buffer.ToString(); buffer.Clear(); frame(f); }
                else if (buffer.Length > 128) buffer.Clear();
            }
        }
    }

    public sealed class Capture : IDisposable
    {
        public static readonly string[] Headers = {
            "Index chrono", "Canal", "temps decodeur", "numero transpondeur",
            "niveau", "vue", "batterie", "heure reception"
        };

        /// <summary>
        /// Guards every mutable field below; the receiver thread and all public members take it.
        /// </summary>
        private readonly object gate = new object();
        private readonly List<Passing> records = new List<Passing>();
        private IDecoderProtocol protocol;
        private readonly Queue<string> messages = new Queue<string>();
        private readonly ILicenseGate license;
        private UdpClient udp;
        private Thread receiver;
        /// <summary>
        /// Volatile so the receiver loop sees the flag Disconnect sets without holding the lock.
        /// </summary>
        private volatile bool closing;
        private bool running, demo, faulted;
        /// <summary>
        /// Separate from running: after Stop, passings still in transit are written and ACKed until
        /// Disconnect or a fault.
        /// </summary>
        private bool accepting;
        private bool licenseRequired;
        private FileStream journal;
        private StreamWriter writer;
        private string lastFrame;
        private DateTime lastRepeat = DateTime.MinValue;
        public string FilePath { get; private set; }
        public DateTimeOffset Started { get; private set; }
        public bool Running { get { lock (gate) return running; } }
        public bool Connected { get { lock (gate) return udp != null || demo; } }
        public bool Faulted { get { lock (gate) return faulted; } }
        public bool LicenseRequired { get { lock (gate) return licenseRequired; } }
        public int Count { get { lock (gate) return records.Count; } }
        public Capture(IDecoderProtocol p, ILicenseGate access = null) { protocol = p; license = access; }

        public void SelectProtocol(string name)
        {
            lock (gate)
            {
                if (Connected) throw new InvalidOperationException("Déconnectez avant de changer de protocole.");
                protocol = DecoderProtocols.Create(name);
            }
        }

        /// <summary>
        /// Not locked itself; every caller already holds gate. Only the newest 100 messages are
        /// kept.
        /// </summary>
        private void Log(string s) { messages.Enqueue(DateTime.Now.ToString("HH:mm:ss") + "  " + s); while (messages.Count > 100) messages.Dequeue(); }
        public string[] DrainMessages() { lock (gate) { string[] a = messages.ToArray(); messages.Clear(); return a; } }
        /// <summary>
        /// from must lie between 0 and Count; passing the count already shown returns only the new
        /// passings.
        /// </summary>
        public Passing[] Snapshot(int from) { lock (gate) return records.GetRange(from, records.Count - from).ToArray(); }

        public void Connect(string address, bool demonstration, int localPort = 2008, int remotePort = 2008)
        {
            lock (gate)
            {
                if (Connected) throw new InvalidOperationException("Déjà connecté.");
                // Resets fault and acceptance flags so a reconnect after a receive error starts
                // clean; demo mode opens no socket.
                demo = demonstration; closing = false; faulted = false; accepting = false;
                if (demo) { Log("MODE DÉMONSTRATION : données simulées."); return; }

                IPAddress peer;
                if (!IPAddress.TryParse(address, out peer) || peer.AddressFamily != AddressFamily.InterNetwork)
                    throw new ArgumentException("Saisissez une adresse IPv4 valide.");

                UdpClient candidate = new UdpClient(AddressFamily.InterNetwork);
                try
                {
                    candidate.ExclusiveAddressUse = true;   // no port sharing/hijack
                    candidate.Client.Bind(new IPEndPoint(IPAddress.Any, localPort));
                    candidate.Connect(peer, remotePort);
                    udp = candidate;
                }
                catch { candidate.Close(); throw; }
                // Started only after udp is assigned, because ReceiveLoop reads udp without
                // checking for null.
                receiver = new Thread(ReceiveLoop) { IsBackground = true }; receiver.Start();
                Log("UDP prêt vers " + address + ":" + remotePort + " — présence du décodeur non confirmée.");
            }
        }

        private void Send(byte[] command)
        {
            if (demo) return;
            if (udp == null) throw new IOException("Connexion fermée.");
            udp.Send(command, command.Length);
        }

        public void Start(string folder)
        {
            lock (gate)
            {
                // Throws while faulted, so after a receive error the caller must Disconnect and
                // Connect again before a new session.
                if (!Connected || running || faulted) throw new InvalidOperationException("Connectez le décodeur et arrêtez la session précédente. Après une erreur, reconnectez-vous.");
                if (!demo && license != null && license.Remaining == 0)
                {
                    licenseRequired = true;
                    throw new InvalidOperationException("Essai terminé. Activez une licence pour poursuivre.");
                }
                licenseRequired = false;
                CloseJournal();
                Directory.CreateDirectory(folder);
                Started = DateTimeOffset.Now;
                // The timestamp plus six hex characters of a GUID keeps names distinct, and
                // CreateNew throws rather than overwrite an existing file.
                FilePath = Path.Combine(folder, (demo ? "DEMO_" : "") + "TimeReader_" + Started.ToString("yyyyMMdd_HHmmss_fff") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".csv");
                journal = new FileStream(FilePath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                writer = new StreamWriter(journal, new UTF8Encoding(true));
                writer.WriteLine(Csv(new[] { "heure pc start", Stamp(Started) }));
                writer.WriteLine(Csv(Headers));
                // The header is on storage before START is sent, so the first passing always has a
                // journal to go to.
                Durable();
                records.Clear(); lastFrame = null; lastRepeat = DateTime.MinValue;
                Send(protocol.Start);
                running = true; accepting = true;
                Log("START envoyé. Sauvegarde automatique active.");
            }
        }

        public void Stop()
        {
            lock (gate)
            {
                if (!running) return;
                // Only running is cleared; accepting stays true so late passings are still
                // recorded and acknowledged.
                Send(protocol.Stop); running = false;
                Log("STOP envoyé. Les derniers passages en transit restent enregistrés.");
            }
        }

        private static string Stamp(DateTimeOffset value) { return value.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture); }
        public static string Csv(string[] fields) { return string.Join(";", Array.ConvertAll(fields, s => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"")); }

        private void Durable() { writer.Flush(); journal.Flush(true); }   // data + metadata reach storage

        private void Repeat()
        {
            if (writer == null || !accepting) return;
            // Throttles repeat requests: one sent at 0 ms blocks any other until 500 ms have
            // passed, so a burst of bad frames yields one request.
            if ((DateTime.UtcNow - lastRepeat).TotalMilliseconds < 500) return;
            Send(protocol.Repeat); lastRepeat = DateTime.UtcNow;
            Log("Demande de répétition du dernier passage.");
        }

        // ACK only after an authentic trame reached durable storage
        private void Frame(string frame, DateTimeOffset received)
        {
            Passing p;
            // A frame that fails parsing or checksum asks the decoder to resend instead of being
            // acknowledged.
            if (!protocol.TryParse(frame, out p)) { Log("Trame invalide / checksum incorrect : aucun ACK."); Repeat(); return; }   // invalid trames are never ACKed
            if (writer == null || !accepting) { Log("Passage reçu hors session : non acquitté. Cliquez sur Start."); return; }
            // Compares the whole frame text with the last stored one, checksum included.
            if (frame == lastFrame)
            {
                // duplicate arrives only from the decoder; re-ACK it so it stops
                // repeating, but never store the same passage twice
                Send(protocol.Ack);
                Log("Répétition du dernier passage : ACK renvoyé, sans doublon.");
                return;
            }
            if (!demo && license != null)
            {
                if (license.Remaining == 0) { BlockForLicense(); return; }
                // A licence unit is used before writing, so each stored passing uses exactly one.
                license.Consume();
            }
            p.Index = records.Count + 1; p.Received = Stamp(received);
            writer.WriteLine(Csv(p.Fields()));
            Durable();   // durable before acknowledgement
            records.Add(p); lastFrame = frame;
            Send(protocol.Ack);
            // The passing that uses the last unit is still stored and ACKed; only later ones are
            // refused.
            if (!demo && license != null && license.Remaining == 0) BlockForLicense();
        }

        // Trial exhausted: stop the session cleanly. Frames still in transit are
        // NOT acknowledged (no ACK = decoder re-emits), nothing is discarded, and
        // the export stays available for everything recorded.
        private void BlockForLicense()
        {
            running = false; accepting = false;
            licenseRequired = true;
            try { Send(protocol.Stop); } catch (Exception e) { Log("STOP non confirmé : " + e.Message); }
            Log("Essai terminé : 20 passages enregistrés. Activez votre licence pour poursuivre. L’export reste disponible.");
        }

        private void ReceiveLoop()
        {
            Framer framer = new Framer();
            while (!closing)
            {
                try
                {
                    IPEndPoint remote = null;
                    // Blocks outside the lock so other methods, including Disconnect, can take
                    // gate while waiting for data.
                    byte[] bytes = udp.Receive(ref remote);
                    // Taken before waiting for the lock, so time spent waiting does not skew the
                    // reception time.
                    DateTimeOffset received = DateTimeOffset.Now;
                    lock (gate)
                    {
                        // Rechecked under the lock: once Disconnect has set closing, a datagram
                        // already received is dropped unparsed.
                        if (closing) break;
                        framer.Feed(bytes, s => Frame(s, received), () => Repeat());
                    }
                }
                catch (Exception e)
                {
                    if (closing) break;
                    lock (gate)
                    {
                        // Any receive or handling error ends the loop for good and stops further
                        // ACKs until the caller reconnects.
                        running = false; faulted = true; accepting = false;
                        Log("ERREUR : " + e.Message + " — aucun nouvel ACK ; déconnectez puis reconnectez.");
                    }
                    break;
                }
            }
        }

        public void DemoPassing()
        {
            lock (gate)
            {
                if (!demo || !running) return;
                int n = records.Count + 1; TimeSpan t = DateTimeOffset.Now - Started;
                // Hours come from TotalHours, so the time keeps counting past 24; five seconds and
                // 123 ms after Start gives 00:00'05"123.
                string time = ((int)t.TotalHours).ToString("00") + ":" + t.Minutes.ToString("00") + "'" + t.Seconds.ToString("00") + "\"" + t.Milliseconds.ToString("000");
                // The transponder is 6140 plus the passing number, so the first demo passing is
                // 006141; it goes through Frame like a real datagram.
                Frame(BuildFrame("STA " + (6140 + n).ToString("000000") + " " + time + " 38 07 0 "), DateTimeOffset.Now);
            }
        }
        public static string BuildFrame(string body)
        {
            int sum = 0;
            // Uses the same byte sum that ChronelecProtocol.TryParse checks, so built frames pass
            // validation.
            foreach (char c in body) sum += (byte)c;
            return "<" + body + sum.ToString("0000", CultureInfo.InvariantCulture) + ">";
        }

        public void Export(string path)
        {
            lock (gate)
            {
                if (writer == null) throw new InvalidOperationException("Aucune session à exporter.");
                // Flushed first so the copy contains every passing already acknowledged.
                Durable();
                // Exporting onto the journal itself does nothing, since the file already holds the
                // data; paths are compared ignoring case.
                if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(FilePath), StringComparison.OrdinalIgnoreCase)) return;
                // ReadWrite sharing is needed because the journal stream stays open for writing
                // while it is copied.
                using (FileStream src = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (FileStream dst = new FileStream(path, FileMode.Create, FileAccess.Write)) src.CopyTo(dst);
            }
        }

        private void CloseJournal() { if (writer != null) { writer.Dispose(); writer = null; journal = null; } }   // disposing the StreamWriter closes the stream

        public void Disconnect()
        {
            Thread pending;
            lock (gate)
            {
                try { if (running) Send(protocol.Stop); }
                catch (Exception e) { Log("STOP non envoyé : " + e.Message); }
                running = false; closing = true;
                if (udp != null) udp.Close();    // wakes a blocked Receive (exception path)
                pending = receiver;
            }
            // Joined outside the lock, because the receiver may need gate to finish its current
            // datagram; the wait is capped at two seconds.
            if (pending != null) pending.Join(2000);   // current handler finishes; no frame escapes after reset
            lock (gate)
            { udp = null; receiver = null; demo = false; accepting = false; Log("Déconnecté. La session reste disponible pour export."); }
        }

        /// <summary>
        /// The journal outlives Disconnect so Export keeps working; only Dispose closes it.
        /// </summary>
        public void Dispose() { Disconnect(); lock (gate) { CloseJournal(); } }
    }
}
