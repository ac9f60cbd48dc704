using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Skate.Motion
{
/// <summary>
/// The phone-as-controller leg, served by the game itself.
///
/// Browsers only deliver motion and orientation events to secure contexts, so the page is
/// served over HTTPS with a self-signed certificate.
/// </summary>
[RequireComponent(typeof(MotionReceiver))]
public class WebMotionServer : MonoBehaviour
{
public int port = 8443;
public string Url { get; private set; } = "";
public string Error { get; private set; } = "";
public int Requests => _requests;

MotionReceiver _rx;
TcpListener _listener;
Thread _thread;
volatile bool _run;

// The page posts samples many times a second; connections are kept alive and served from
// the thread pool.
System.Security.Cryptography.X509Certificates.X509Certificate2 _cert;
string _certPath;
string[] _ips;
int _requests;

void OnEnable()
{
_rx = GetComponent<MotionReceiver>();
WebMotionPage.Load();
_ips = LocalAddresses();
_certPath = System.IO.Path.Combine(UnityEngine.Application.persistentDataPath, "skate-web-cert.pfx");
// LocalAddresses puts real LAN addresses first, so the first one is the most likely to reach the
// phone.
Url = "https://" + (_ips.Length > 0 ? _ips[0] : "localhost") + ":" + port;
_rx.WebUrl = Url;
_run = true;
_thread = new Thread(Listen) { IsBackground = true, Name = "WebMotionServer" };
_thread.Start();
}

void OnDisable()
{
_run = false;
// Stopping the listener makes AcceptTcpClient throw, which ends the Listen loop.
try { _listener?.Stop(); } catch (Exception) { }
_listener = null;
if (_rx != null) _rx.WebUrl = "";
}

void Listen()
{
try
{
// Creating the certificate runs on this thread, not the main one; any failure ends up in Error.
_cert = LoadOrCreateCertificate();
_listener = new TcpListener(IPAddress.Any, port);
_listener.Start();
}
catch (Exception e)
{
Error = e.Message;
UnityEngine.Debug.LogWarning("[WebMotion] cannot start on " + port + ": " + e.Message);
return;
}
UnityEngine.Debug.Log("[WebMotion] phone controller at " + Url);
while (_run)
{
TcpClient c;
try { c = _listener.AcceptTcpClient(); }
catch (Exception) { break; }   // listener stopped
// Each connection gets its own pool thread, so a kept-alive connection never blocks new accepts.
ThreadPool.QueueUserWorkItem(_ => Serve(c));
}
// A disable while the certificate was being made found no listener to stop; stopped here instead.
try { _listener?.Stop(); } catch (Exception) { }
}

/// <summary>Keeping the certificate means the phone's exception outlives the Player, so the
/// address never has to change. Regenerated when the LAN addresses change.</summary>
X509Certificate2 LoadOrCreateCertificate()
{
// Any change in the addresses, or in their order, changes the stamp and regenerates the
// certificate.
string key = string.Join(",", _ips);
string stampPath = _certPath + ".ips";
string keyPath = _certPath + ".key";
try
{
if (System.IO.File.Exists(_certPath) && System.IO.File.Exists(keyPath)
&& System.IO.File.Exists(stampPath) && System.IO.File.ReadAllText(stampPath) == key)
return SelfSignedCert.Load(System.IO.File.ReadAllBytes(_certPath), System.IO.File.ReadAllText(keyPath));
}
catch (Exception) { }
// 360 days keeps it under the 398-day limit iOS sets for a trusted certificate.
var crt = SelfSignedCert.Create("Skate Controller", _ips, 360, out var der, out var keyXml);
try
{
System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_certPath));
System.IO.File.WriteAllBytes(_certPath, der);
System.IO.File.WriteAllText(keyPath, keyXml);
System.IO.File.WriteAllText(stampPath, key);
}
catch (Exception) { }
return crt;
}

void Serve(TcpClient client)
{
try
{
client.NoDelay = true;
// An idle connection is dropped after 20 s when Read throws, which Serve catches.
client.ReceiveTimeout = 20000;
using (var ssl = new SslStream(client.GetStream(), false))
{
// No client certificate is requested, and only TLS 1.2 is offered.
ssl.AuthenticateAsServer(_cert, false, SslProtocols.Tls12, false);
while (_run)
{
if (!ReadRequest(ssl, out var method, out var path, out var body)) break;
Interlocked.Increment(ref _requests);
Respond(ssl, method, path, body);
}
}
}
catch (Exception) { }
finally { try { client.Close(); } catch (Exception) { } }
}

void Respond(Stream s, string method, string path, byte[] body)
{
// The query string plays no part in routing.
int q = path.IndexOf('?');
if (q >= 0) path = path.Substring(0, q);

if (method == "GET" && (path == "/" || path == "/index.html"))
Send(s, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(WebMotionPage.Html));
else if (method == "POST" && path == "/m")
{
// Batched: one sample per line, mixed with AGAIN / PAUSE / NAME commands.
foreach (string line in Encoding.ASCII.GetString(body).Split('\n'))
{
string l = line.Trim();
if (l == "AGAIN") { _rx.PlayAgainRequested = true; continue; }
if (l == "PAUSE") { _rx.PauseToggleRequested = true; continue; }
// The length check caps a name at 34 characters.
if (l.StartsWith("NAME,") && l.Length < 40) { _rx.PendingName = l.Substring(5); continue; }
var raw = Encoding.ASCII.GetBytes(l);
// Lines that fail to decode, such as the empty line after a trailing newline, are dropped.
if (MotionPacket.TryDecode(raw, raw.Length, out var sample))
_rx.Remote.Enqueue(sample);
}
var m = _rx.Mapper;
Send(s, 200, "text/plain", Encoding.ASCII.GetBytes(
$"ok,{m.EventSeq},{m.LastEvent},1,{_rx.GameState},{_rx.ShownName}"));
}
else if (method == "POST" && path == "/cal")
{
_rx.RecalibrateRequested = true;
Send(s, 200, "text/plain", Encoding.ASCII.GetBytes("ok"));
}
else if (path == "/favicon.ico")
Send(s, 204, "text/plain", new byte[0]);
else
Send(s, 404, "text/plain", Encoding.ASCII.GetBytes("not found"));
}

// The client is told to keep the connection open, so framing has to be read properly: a
// request with a body must be consumed in full before the next one can start, or its tail is
// parsed as one.
static void Send(Stream s, int code, string type, byte[] body)
{
// Every code except 200 and 204 gets the reason phrase "Not Found".
string reason = code == 200 ? "OK" : code == 204 ? "No Content" : "Not Found";
var header = Encoding.ASCII.GetBytes(
"HTTP/1.1 " + code + " " + reason + "\r\n"
+ "Content-Type: " + type + "\r\n"
+ "Content-Length: " + body.Length + "\r\n"
+ "Cache-Control: no-store\r\nConnection: keep-alive\r\n\r\n");
var whole = new byte[header.Length + body.Length];
System.Buffer.BlockCopy(header, 0, whole, 0, header.Length);
System.Buffer.BlockCopy(body, 0, whole, header.Length, body.Length);
s.Write(whole, 0, whole.Length);
s.Flush();
}

// Returns false when the peer has gone away, which ends the connection.
static bool ReadRequest(Stream s, out string method, out string path, out byte[] body)
{
method = path = "";
body = null;
// Headers must fit in 16 KiB; a longer header block closes the connection.
var buf = new byte[16384];
int have = 0, headerEnd = -1;
while (headerEnd < 0)
{
if (have == buf.Length) return false;
int n = s.Read(buf, have, buf.Length - have);
if (n <= 0) return false;
have += n;
for (int i = 3; i < have; i++)
if (buf[i - 3] == 13 && buf[i - 2] == 10 && buf[i - 1] == 13 && buf[i] == 10) { headerEnd = i - 3; break; }
}
string head = Encoding.ASCII.GetString(buf, 0, headerEnd);
var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
var req = lines[0].Split(' ');
if (req.Length < 2) return false;
method = req[0];
path = req[1];
int length = 0;
foreach (var l in lines)
if (l.StartsWith("content-length:", StringComparison.OrdinalIgnoreCase))
int.TryParse(l.Substring(15).Trim(), out length);
// A missing Content-Length leaves the body empty; anything over 64 KiB closes the connection.
if (length < 0 || length > 1 << 16) return false;
body = new byte[length];
int at = headerEnd + 4;
// Bytes read in past the header already belong to the body.
int overhang = Math.Min(have - at, length);
if (overhang > 0) System.Buffer.BlockCopy(buf, at, body, 0, overhang);
while (overhang < length)
{
int n = s.Read(body, overhang, length - overhang);
if (n <= 0) return false;
overhang += n;
}
return true;
}

/// <summary>The phone has to reach this over the same network; list every IPv4 address
/// the network interfaces report, real LAN first.</summary>
static string[] LocalAddresses()
{
var good = new System.Collections.Generic.List<string>();
var fallback = new System.Collections.Generic.List<string>();
try
{
foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
{
if (nic.OperationalStatus != OperationalStatus.Up) continue;
if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
string n = (nic.Name + " " + nic.Description).ToLowerInvariant();
// Interfaces whose name looks virtual only supply fallback addresses, listed after the real ones.
bool virt = n.Contains("virtual") || n.Contains("vmware") || n.Contains("vethernet")
|| n.Contains("hyper-v") || n.Contains("vpn") || n.Contains("tap") || n.Contains("wsl");
foreach (var a in nic.GetIPProperties().UnicastAddresses)
{
if (a.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
string ip = a.Address.ToString();
if (ip.StartsWith("169.254.")) continue;   // link-local, not reachable from a phone
(virt ? fallback : good).Add(ip);
}
}
}
catch (Exception) { }
good.AddRange(fallback);
return good.ToArray();
}
}
}
