/*
 * Runs a desktop passing-capture tool with a single-instance guard, a built-in self-test and a
 * trial or licence gate. Main either runs Tests.Run, opens a preview, or holds a machine-wide
 * named mutex while the main window runs. Tests drives the Chronelec parser, the framer, CSV
 * quoting and a Capture over real loopback UDP sockets, ending with a 20-passing trial gate backed
 * by a LicenseManager in a temporary folder. LicenseManager keeps a DPAPI-protected trial counter
 * in two files, accepts RSA-signed licence tokens bound to a hashed machine fingerprint, and
 * revokes them when an online status check reports a disconnection, with its counter and licence
 * flag shared under one lock.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.IO; using System.Net; using System.Net.Sockets; using System.Reflection; using System.Security.Cryptography; using System.Text; using System.Web.Script.Serialization; using System.Windows.Forms; using Microsoft.Win32;
namespace TimeReader{
/// <summary>
/// Exit code 0 means success; 1 means a failed self-test, an instance already running or a startup
/// error. An AbandonedMutexException still hands ownership to this thread, so it counts as owned
/// and is released in the finally. The Global prefix makes the mutex visible across sessions, so an
/// instance in another user session also blocks this one.
/// </summary>
internal static class Program{[STAThread]static int Main(string[] args){if(args.Length>0&&args[0]=="--self-test")return Tests.Run(args.Length>1?args[1]:"test-results.txt");Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);if(args.Length>1&&args[0]=="--preview"){using(var f=new MainForm(true))f.Preview(args[1]);return 0;}try{using(var mutex=new System.Threading.Mutex(false,@"Global\PELDEVIK.TimeReader.v3")){bool owned;try{owned=mutex.WaitOne(0);}catch(System.Threading.AbandonedMutexException){owned=true;}if(!owned){MessageBox.Show("TimeReader est déjà ouvert sur ce poste.","TimeReader");return 1;}try{Application.Run(new MainForm(false));}finally{mutex.ReleaseMutex();}}return 0;}catch(Exception e){MessageBox.Show(e.Message,"TimeReader — démarrage impossible");return 1;}}}
internal static class Tests{
/// <summary>
/// A failed check throws with its label, which Run catches and writes to the report after "FAIL:".
/// </summary>
static void Assert(bool value,string why){if(!value)throw new Exception(why);}
/// <summary>
/// Each run gets a fresh GUID-named temp folder for capture files; it is not deleted, and the
/// report names it.
/// </summary>
public static int Run(string report){string temp=Path.Combine(Path.GetTempPath(),"TimeReader-tests-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(temp);try{
 var p=new ChronelecProtocol();string doc="<STA 006141 00:02'57\"541 38 07 0 1569>";Passing m;Assert(p.TryParse(doc,out m)&&m.Transponder=="006141"&&m.Time=="00:02'57\"541","Documentation frame");
 // Changing the trailing checksum by one must fail. BuildFrame supplies a valid checksum, so the
 // second case fails only because minute 62 is out of range.
 Assert(!p.TryParse(doc.Replace("1569","1568"),out m),"Corrupted checksum rejected");Assert(!p.TryParse(Capture.BuildFrame("STA 006141 00:62'57\"541 38 07 0 "),out m),"Invalid time rejected");
 // All-nines fields and state 3 are accepted as upper bounds.
 Assert(p.TryParse(Capture.BuildFrame("MAN 000000 99:59'59\"999 99 99 3 "),out m),"Manual and boundary fields");
 // The first feed ends mid-frame with leading noise, and the second completes it and appends a
 // whole frame. Two frames are expected, plus one nack callback for the lone 0x07 byte between
 // them.
 int frames=0,nacks=0;var framer=new Framer();framer.Feed(Encoding.ASCII.GetBytes("noise"+doc.Substring(0,20)),s=>frames++,()=>nacks++);framer.Feed(Encoding.ASCII.GetBytes(doc.Substring(20)+"\r\n\u0007"+doc),s=>frames++,()=>nacks++);Assert(frames==2&&nacks==1,"Fragmented and combined frames");
 Assert(Capture.Csv(new[]{"a;b","x\"y"})=="\"a;b\";\"x\"\"y\"","CSV quoting");
 using(var timer=new UdpClient(new IPEndPoint(IPAddress.Loopback,0)))using(var test=new Capture(p,null)){
  // The probe socket only reserves a free port number and is closed at once, so Capture can bind
  // it. A 2500 ms receive timeout makes a missing reply fail the test instead of hanging.
  timer.Client.ReceiveTimeout=2500;int timingPort=((IPEndPoint)timer.Client.LocalEndPoint).Port;int receptionPort;using(var probe=new UdpClient(new IPEndPoint(IPAddress.Loopback,0)))receptionPort=((IPEndPoint)probe.Client.LocalEndPoint).Port;
  test.SelectProtocol("Chronelec");
  // The first datagram from the capture must carry the start bytes and come from the configured
  // reception port.
  test.Connect("127.0.0.1",false,receptionPort,timingPort);test.Start(temp);IPEndPoint sender=null;Assert(BitConverter.ToString(timer.Receive(ref sender))=="1B-07","Start bytes");Assert(sender.Port==receptionPort,"Configured local UDP port used");
  bool protocolLocked=false;try{test.SelectProtocol("Chronelec");}catch(InvalidOperationException){protocolLocked=true;}Assert(protocolLocked,"Protocol locked while connected");
  // The ACK must arrive only once the record is counted and the journal file already holds the
  // transponder. The file is read with FileShare.ReadWrite because the capture keeps it open.
  byte[] good=Encoding.ASCII.GetBytes(doc+"\r\n");timer.Send(good,good.Length,sender);Assert(BitConverter.ToString(timer.Receive(ref sender))=="1B-11","ACK bytes");Assert(test.Count==1,"Record persisted before ACK");
  using(var disk=new FileStream(test.FilePath,FileMode.Open,FileAccess.Read,FileShare.ReadWrite))using(var reader=new StreamReader(disk))Assert(reader.ReadToEnd().Contains("006141"),"Journal on disk before ACK");
  // A retransmitted identical frame is ACKed again but not stored a second time.
  timer.Send(good,good.Length,sender);Assert(BitConverter.ToString(timer.Receive(ref sender))=="1B-11"&&test.Count==1,"Retransmission deduplication");
  timer.Send(new byte[]{0x07},1,sender);Assert(BitConverter.ToString(timer.Receive(ref sender))=="1B-12","NACK repeat request");
  System.Threading.Thread.Sleep(550);byte[] bad=Encoding.ASCII.GetBytes(doc.Replace("1569","1568"));timer.Send(bad,bad.Length,sender);Assert(BitConverter.ToString(timer.Receive(ref sender))=="1B-12"&&test.Count==1,"Invalid checksum triggers repeat without ACK or saved row");
  test.Stop();Assert(BitConverter.ToString(timer.Receive(ref sender))=="1B-13-5C","Stop bytes");
  // A passing that arrives after Stop is still ACKed and stored, taking the count to 2.
  var late=Capture.BuildFrame("B01 006142 00:03'00\"001 55 12 1 ");byte[] lateBytes=Encoding.ASCII.GetBytes(late);timer.Send(lateBytes,lateBytes.Length,sender);Assert(BitConverter.ToString(timer.Receive(ref sender))=="1B-11"&&test.Count==2,"In-flight record after stop");
  // Four lines are expected: a session line beginning "heure pc start", the column headers, and
  // the two records.
  string csv=Path.Combine(temp,"export.csv");test.Export(csv);var lines=File.ReadAllLines(csv);Assert(lines.Length==4&&lines[0].StartsWith("\"heure pc start\";")&&lines[1]==Capture.Csv(Capture.Headers),"CSV layout and row count");
  // Export must still work after Disconnect.
  test.Disconnect();test.Export(Path.Combine(temp,"after-disconnect.csv"));
 }
 // Demo mode: a second Start opens a new file and keeps the first, and the session row index
 // restarts at 1.
 using(var demoCapture=new Capture(p,null)){demoCapture.Connect("",true,2008,2008);demoCapture.Start(temp);demoCapture.DemoPassing();string first=demoCapture.FilePath;demoCapture.Stop();demoCapture.Start(temp);Assert(demoCapture.Count==0&&demoCapture.FilePath!=first&&File.Exists(first),"New session preserves old capture");demoCapture.DemoPassing();Assert(demoCapture.Snapshot(0)[0].Index==1,"Session index restarts at one");}
 // 64 characters match the length of the hex fingerprint that MachineId produces.
 string trialFolder=Path.Combine(temp,"trial"),fingerprint=new string('b',64);
 using(var timer=new UdpClient(new IPEndPoint(IPAddress.Loopback,0)))using(var gated=new Capture(p,new LicenseManager(trialFolder,fingerprint))){
  timer.Client.ReceiveTimeout=2500;int receptionPort;using(var probe=new UdpClient(new IPEndPoint(IPAddress.Loopback,0)))receptionPort=((IPEndPoint)probe.Client.LocalEndPoint).Port;gated.Connect("127.0.0.1",false,receptionPort,((IPEndPoint)timer.Client.LocalEndPoint).Port);gated.Start(temp);IPEndPoint sender=null;timer.Receive(ref sender);
  // Passings 1 to 20 are each ACKed.
  for(int i=1;i<=21;i++){byte[] passing=Encoding.ASCII.GetBytes(Capture.BuildFrame("STA "+(6140+i).ToString("000000")+" 00:01'00\"000 38 07 0 "));timer.Send(passing,passing.Length,sender);if(i<21)Assert(BitConverter.ToString(timer.Receive(ref sender))=="1B-11","Trial passing "+i+" ACKed");
   // Right after the 20th, the capture must send the stop bytes and report LicenseRequired. The
   // shorter 700 ms timeout keeps the silence check below quick.
   if(i==20){Assert(BitConverter.ToString(timer.Receive(ref sender))=="1B-13-5C"&&gated.LicenseRequired,"STOP and licence required right after the 20th trial passing");timer.Client.ReceiveTimeout=700;}}
  // The 21st passing gets no reply at all, so Receive times out with a SocketException, and only
  // 20 rows exist.
  bool silent=false;try{timer.Receive(ref sender);}catch(SocketException){silent=true;}Assert(silent&&gated.Count==20,"21st passing neither ACKed nor saved");
  bool refused=false;try{gated.Start(temp);}catch(InvalidOperationException){refused=true;}Assert(refused,"Start refused once the trial is used");
 }
 // A new manager on the same folder reads the used-up counter from disk. A trial file holding junk
 // must close the trial and set Problem.
 Assert(new LicenseManager(trialFolder,fingerprint).Remaining==0,"Used trial kept on disk");string damagedFolder=Path.Combine(temp,"damaged");Directory.CreateDirectory(damagedFolder);File.WriteAllText(Path.Combine(damagedFolder,"trial.dat"),"?");var damaged=new LicenseManager(damagedFolder,fingerprint);Assert(damaged.Remaining==0&&damaged.Problem!="","Unreadable trial state closes the trial");
 // The report is written as UTF-8 with a byte order mark.
 File.WriteAllText(report,"PASS — parser, checksum, limits, fragmentation, CSV escaping, real local UDP Start / Stop / ACK / NACK, persistence before ACK, duplicate suppression, late passing, export after disconnect, 20-passing trial gate.\r\nTest artifacts: "+temp,new UTF8Encoding(true));return 0;
}catch(Exception e){File.WriteAllText(report,"FAIL: "+e.ToString());return 1;}}}

/// <summary>
/// Serialized by JavaScriptSerializer, then DPAPI-protected into the trial files. Device is the
/// machine fingerprint the counter belongs to.
/// </summary>
public sealed class TrialState{public int Used{get;set;}public string Device{get;set;}}
public sealed class LicenseManager:ILicenseGate{
 /// <summary>
 /// Api can be redirected with the TIMEREADER_SERVER environment variable. problem holds a
 /// user-facing message and is empty when nothing is wrong. licensedToken lets an online result be
 /// matched to the exact token it checked.
 /// </summary>
 public const string Portal="https://portal.example/timereader/";public static readonly string Api=(Environment.GetEnvironmentVariable("TIMEREADER_SERVER")??"https://portal.example/")+"?rest_route=/timereader/v1/";readonly string directory;readonly string device;readonly JavaScriptSerializer json=new JavaScriptSerializer();readonly object gate=new object();int used;string problem="";bool licensed;string licensedToken="";public string Device{get{return device;}}public string Problem{get{return problem;}}
 /// <summary>
 /// With used at 17 and no licence, Remaining is 3. Once licensed it is int.MaxValue, whatever the
 /// counter says.
 /// </summary>
 public bool Licensed{get{lock(gate)return licensed;}}public int Remaining{get{lock(gate)return licensed?int.MaxValue:Math.Max(0,20-used);}}
 /// <summary>
 /// MachineId runs before the constructor body, so its IOException escapes this constructor rather
 /// than closing the trial.
 /// </summary>
 public LicenseManager():this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"PELDEVIK","TimeReader"),MachineId()){}
 /// <summary>
 /// Both trial copies are read and the higher count wins, so restoring one older file does not give
 /// passings back. A copy that will not decrypt, belongs to another device or holds a count outside
 /// 0–20 sets the count to 20.
 /// </summary>
 internal LicenseManager(string folder,string fingerprint){directory=folder;device=fingerprint;try{Directory.CreateDirectory(directory);bool anyTrial=false;foreach(var fileName in new[]{"trial.dat","trial-backup.dat"}){string path=Path.Combine(directory,fileName);if(!File.Exists(path))continue;anyTrial=true;try{var state=json.Deserialize<TrialState>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path),Encoding.UTF8.GetBytes("TimeReader.Trial.v1"),DataProtectionScope.LocalMachine)));if(state.Device!=device||state.Used<0||state.Used>20)throw new Exception();used=Math.Max(used,state.Used);}catch{used=20;problem="État d’essai illisible. Connectez-vous pour activer votre licence.";}}
 // A fresh counter at 0 is written only when neither copy exists. A stored licence counts only if
 // it validates for this device and its hash is not in the disconnection marker; any other failure
 // keeps the trial state and sets a message. The outer catch closes the trial on any file-system
 // or crypto error.
 if(!anyTrial)SaveTrial();string licensePath=Path.Combine(directory,"license.dat");if(File.Exists(licensePath)){try{string token=File.ReadAllText(licensePath).Trim();Validate(token,device);if(IsDisconnected(token)){used=20;problem="Ce poste a été déconnecté. Connectez-vous pour une nouvelle activation.";}else{licensedToken=token;licensed=true;}}catch{problem="La licence enregistrée n’est pas valide pour ce poste.";}}
 }catch(Exception app){used=20;problem="Impossible d’accéder à l’état de licence : "+app.Message;}
 }
 /// <summary>
 /// Builds a 64-character lowercase hex SHA-256 of a fixed prefix, the Windows MachineGuid from the
 /// 64-bit registry view, and the hardware product UUID, both lowercased. It throws IOException if
 /// either is missing, and if WMI returns several rows, the last one is used.
 /// </summary>
 static string MachineId(){
  string machineGuid;using(var k=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))machineGuid=k==null?null:k.GetValue("MachineGuid") as string;
  if(String.IsNullOrWhiteSpace(machineGuid))throw new IOException("Identifiant Windows indisponible.");
  string product="";using(var s=new System.Management.ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))foreach(System.Management.ManagementObject o in s.Get())product=Convert.ToString(o["UUID"]);
  if(String.IsNullOrWhiteSpace(product))throw new IOException("Identifiant matériel indisponible.");
  using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("PELDEVIK.TimeReader.v1|"+machineGuid.ToLowerInvariant()+"|"+product.ToLowerInvariant()))).Replace("-","").ToLowerInvariant();
 }
 /// <summary>
 /// The content is written and flushed to disk in a ".new" file first, then swapped in. A crash
 /// therefore leaves either the old file or the complete new one.
 /// </summary>
 void AtomicWrite(string path,byte[] bytes){string temp=path+".new";using(var f=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){f.Write(bytes,0,bytes.Length);f.Flush(true);}if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}
 /// <summary>
 /// Both copies get the same protected bytes. LocalMachine scope lets any account on this computer
 /// decrypt them, but not another computer, and the entropy string must match the one used when
 /// reading.
 /// </summary>
 void SaveTrial(){byte[] protectedState=ProtectedData.Protect(Encoding.UTF8.GetBytes(json.Serialize(new TrialState{Used=used,Device=device})),Encoding.UTF8.GetBytes("TimeReader.Trial.v1"),DataProtectionScope.LocalMachine);AtomicWrite(Path.Combine(directory,"trial.dat"),protectedState);AtomicWrite(Path.Combine(directory,"trial-backup.dat"),protectedState);}
 /// <summary>
 /// Increments and saves under the lock, so concurrent passings cannot both take the last slot.
 /// With used at 19, a call saves 20, and the next one throws. Licensed installs never count.
 /// </summary>
 public void Consume(){lock(gate){if(licensed)return;if(used>=20)throw new InvalidOperationException("Essai terminé : licence requise.");used++;SaveTrial();}}
 internal static Dictionary<string,object> Validate(string token,string expectedDevice){
  // The token is base64 payload, a dot, then a base64 signature, at most 16000 characters. Bad
  // base64 throws FormatException from Convert.
  if(token==null||token.Length>16000)throw new InvalidDataException("Licence invalide.");string[] parts=token.Trim().Split('.');if(parts.Length!=2)throw new InvalidDataException("Format de licence invalide.");
  // The signature covers the raw payload bytes, checked with SHA-256 against the RSA public key
  // embedded as a resource. PersistKeyInCsp is false, so no key container is left behind.
  byte[] payload=Convert.FromBase64String(parts[0]),signature=Convert.FromBase64String(parts[1]);using(var resource=Assembly.GetExecutingAssembly().GetManifestResourceStream("TimeReader.LicensePublicKey")){string publicKey;using(var r=new StreamReader(resource))publicKey=r.ReadToEnd();using(var rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(publicKey);if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),signature))throw new InvalidDataException("Signature de licence invalide.");}}
  // The payload must say version 1, product TimeReader, this device and perpetual. A missing field
  // throws KeyNotFoundException rather than InvalidDataException.
  var raw=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(payload));if(Convert.ToInt32(raw["v"])!=1||(string)raw["product"]!="TimeReader"||(string)raw["device"]!=expectedDevice||!Convert.ToBoolean(raw["perpetual"]))throw new InvalidDataException("Cette licence appartient à un autre ordinateur.");return raw;
 }
 static string TokenHash(string token){using(var sha=SHA256.Create())return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(token.Trim())));}
 /// <summary>
 /// A token is disconnected when the marker file holds exactly its base64 SHA-256 hash.
 /// </summary>
 bool IsDisconnected(string token){string path=Path.Combine(directory,"disconnected-token.txt");return File.Exists(path)&&File.ReadAllText(path)==TokenHash(token);}
 /// <summary>
 /// Install leaves the trial counter as it is; licensed simply overrides it.
 /// </summary>
 public void Install(string token){lock(gate){token=token.Trim();Validate(token,device);if(IsDisconnected(token))throw new InvalidDataException("Cette activation a été déconnectée. Relancez Me connecter / activer.");AtomicWrite(Path.Combine(directory,"license.dat"),Encoding.UTF8.GetBytes(token));licensedToken=token;licensed=true;problem="";}}
 /// <summary>
 /// It acts only if the token that was checked is still the installed one, so an answer for a token
 /// replaced during the request is ignored. Memory is revoked first. If saving the marker, the
 /// closed trial or the licence deletion fails, the method still returns true and the revocation
 /// holds until restart.
 /// </summary>
 internal bool ApplyOnlineStatus(string checkedToken,string status){lock(gate){if(!licensed||licensedToken!=checkedToken||status!="disconnected")return false;licensed=false;used=20;problem="Ce poste a été déconnecté depuis votre espace client. Activez votre licence sur le poste choisi.";try{AtomicWrite(Path.Combine(directory,"disconnected-token.txt"),Encoding.UTF8.GetBytes(TokenHash(checkedToken)));SaveTrial();File.Delete(Path.Combine(directory,"license.dat"));}catch(Exception e){problem+=" Impossible d’enregistrer la déconnexion : "+e.Message;}return true;}}
 public async System.Threading.Tasks.Task<bool> RefreshOnline(){
  // The token is copied under the lock and the request runs outside it; any failure, offline
  // included, returns false and changes nothing.
  try{string checkedToken;lock(gate){if(!licensed)return false;checkedToken=licensedToken;}var response=await Request("license-status",new{license=checkedToken});object statusValue;return response.TryGetValue("status",out statusValue)&&ApplyOnlineStatus(checkedToken,Convert.ToString(statusValue));}catch{return false;}
 }
 public System.Threading.Tasks.Task<Dictionary<string,object>> Request(string route,object body){return System.Threading.Tasks.Task.Run(()=>{
  // Sets TLS 1.2 for the whole process before each request. Connection and read each time out
  // after 15 seconds.
  ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;var request=(HttpWebRequest)WebRequest.Create(Api+route);request.Method="POST";request.ContentType="application/json";request.Timeout=15000;request.ReadWriteTimeout=15000;
  byte[] bytes=Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));using(var stream=request.GetRequestStream())stream.Write(bytes,0,bytes.Length);
  // An HTTP error with a JSON body becomes InvalidOperationException carrying its message. A body
  // that is not JSON, or no response at all, ends in the IOException below.
  try{using(var response=request.GetResponse())using(var reader=new StreamReader(response.GetResponseStream()))return new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(reader.ReadToEnd());}
  catch(WebException e){if(e.Response!=null)using(var response=e.Response)using(var reader=new StreamReader(response.GetResponseStream()))try{var error=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(reader.ReadToEnd());throw new InvalidOperationException(Convert.ToString(error["message"]));}catch(ArgumentException){}throw new IOException("Connexion Internet au service de licences impossible. Votre licence déjà activée reste utilisable hors ligne.",e);}
 });}
}
}
