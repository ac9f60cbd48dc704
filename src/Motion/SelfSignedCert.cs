using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Skate.Motion
{
/// <summary>
/// Mints a self-signed localhost certificate in pure C#, so the phone can use HTTPS (which is
/// what lets iOS hand over the motion sensors). The DER is written by hand; the key is RSA and
/// the signature is SHA-256.
///
/// iOS caps a trusted certificate's lifetime at 398 days; `validDays` stays under that.
/// </summary>
public static class SelfSignedCert
{
public static X509Certificate2 Create(string commonName, string[] ips, int validDays,
out byte[] certDer, out string keyXml)
{
var rsa = RSA.Create(2048);
// Exported so the certificate can be rebuilt from cache with the same key.
keyXml = rsa.ToXmlString(true);

var serial = new byte[16];
using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(serial);
// Clearing the top bit keeps the INTEGER positive, so Int adds no 0x00 pad byte.
serial[0] &= 0x7F;   // force a positive INTEGER
// A zero lead byte would be stripped by Int; forcing 1 keeps the serial at 16 bytes.
if (serial[0] == 0) serial[0] = 1;

byte[] sigAlg = Seq(Oid("1.2.840.113549.1.1.11"), new byte[] { 0x05, 0x00 });   // sha256WithRSA
byte[] name = Seq(Set(Seq(Oid("2.5.4.3"), Tlv(0x0C, Encoding.UTF8.GetBytes(commonName)))));

var now = DateTime.UtcNow;
// Backdated a day so a phone whose clock runs slightly behind still sees the certificate as valid.
byte[] validity = Seq(Time(now.AddDays(-1)), Time(now.AddDays(validDays)));

var p = rsa.ExportParameters(false);
byte[] rsaKey = Seq(Int(p.Modulus), Int(p.Exponent));
byte[] spki = Seq(Seq(Oid("1.2.840.113549.1.1.1"), new byte[] { 0x05, 0x00 }),
Tlv(0x03, Concat(new byte[] { 0x00 }, rsaKey)));

// Subject alternative names: localhost plus every IPv4 address.
var sans = new System.Collections.Generic.List<byte[]> { Tlv(0x82, Encoding.ASCII.GetBytes("localhost")) };
foreach (string ip in ips)
if (IPAddress.TryParse(ip, out var a) && a.GetAddressBytes().Length == 4)
sans.Add(Tlv(0x87, a.GetAddressBytes()));
byte[] sanExt = Seq(Oid("2.5.29.17"), Tlv(0x04, Seq(sans.ToArray())));
// An empty BasicConstraints SEQUENCE means cA takes its default, FALSE.
byte[] bcExt = Seq(Oid("2.5.29.19"), Tlv(0x04, Seq()));         // cA FALSE
byte[] ekuExt = Seq(Oid("2.5.29.37"), Tlv(0x04, Seq(Oid("1.3.6.1.5.5.7.3.1"))));            // serverAuth
byte[] exts = Tlv(0xA3, Seq(bcExt, ekuExt, sanExt));

// Version [0] EXPLICIT INTEGER 2 (v3), which extensions require.
byte[] version = Tlv(0xA0, Int(new byte[] { 0x02 }));
// Issuer and subject are the same name, which is what makes the certificate self-signed.
byte[] tbs = Seq(version, Int(serial), sigAlg, name, validity, name, spki, exts);
byte[] sig = rsa.SignData(tbs, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
// The leading 0x00 of a BIT STRING counts the unused bits, here none.
certDer = Seq(tbs, sigAlg, Tlv(0x03, Concat(new byte[] { 0x00 }, sig)));

return Attach(certDer, rsa);
}

/// <summary>Rebuilds the certificate from a cached DER + exported key, so the phone keeps
/// working after the Player restarts and the address doesn't have to change.</summary>
public static X509Certificate2 Load(byte[] certDer, string keyXml)
{
var rsa = RSA.Create();
rsa.FromXmlString(keyXml);
return Attach(certDer, rsa);
}

static X509Certificate2 Attach(byte[] certDer, RSA rsa)
{
var cert = new X509Certificate2(certDer);
// Setting PrivateKey throws on some runtimes; CopyWithPrivateKey is the fallback.
try { cert.PrivateKey = rsa; }
catch (Exception)
{
cert = RSACertificateExtensions.CopyWithPrivateKey(cert, rsa);
}
return cert;
}

// ---- DER ---------------------------------------------------------------------------------

static byte[] Tlv(byte tag, byte[] content)
{
byte[] len = Length(content.Length);
var o = new byte[1 + len.Length + content.Length];
o[0] = tag;
Buffer.BlockCopy(len, 0, o, 1, len.Length);
Buffer.BlockCopy(content, 0, o, 1 + len.Length, content.Length);
return o;
}

static byte[] Length(int n)
{
if (n < 128) return new[] { (byte)n };
if (n < 256) return new byte[] { 0x81, (byte)n };
// Two length bytes cover up to 65535, which a 2048-bit certificate stays well under.
return new byte[] { 0x82, (byte)(n >> 8), (byte)n };
}

static byte[] Seq(params byte[][] items) => Tlv(0x30, Concat(items));
static byte[] Set(params byte[][] items) => Tlv(0x31, Concat(items));

static byte[] Concat(params byte[][] parts)
{
int total = 0;
foreach (var p in parts) total += p.Length;
var o = new byte[total];
int at = 0;
foreach (var p in parts) { Buffer.BlockCopy(p, 0, o, at, p.Length); at += p.Length; }
return o;
}

/// <summary>An INTEGER from the big-endian bytes of a number that can lead with zeros.</summary>
static byte[] Int(byte[] bigEndian)
{
int skip = 0;
while (skip < bigEndian.Length - 1 && bigEndian[skip] == 0) skip++;
var body = new byte[bigEndian.Length - skip];
Buffer.BlockCopy(bigEndian, skip, body, 0, body.Length);
// A set high bit would read as negative, so a pad byte is added: a modulus starting 0xC3 becomes
// 00 C3 ...
if ((body[0] & 0x80) != 0) body = Concat(new byte[] { 0x00 }, body);
return Tlv(0x02, body);
}

static byte[] Time(DateTime t) => Tlv(0x17, Encoding.ASCII.GetBytes(t.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture) + "Z"));

/// <summary>Dotted OID → DER.</summary>
static byte[] Oid(string dotted)
{
var parts = dotted.Split('.');
// The first two arcs share one byte, 40*a+b: "1.2" gives 42 (0x2A).
var body = new System.Collections.Generic.List<byte> { (byte)(int.Parse(parts[0]) * 40 + int.Parse(parts[1])) };
for (int i = 2; i < parts.Length; i++)
{
long v = long.Parse(parts[i]);
var bits = new System.Collections.Generic.List<byte> { (byte)(v & 0x7F) };
// Base-128 with the high bit on every byte but the last: 840 gives 0x86 0x48.
for (v >>= 7; v > 0; v >>= 7) bits.Add((byte)(0x80 | (v & 0x7F)));
bits.Reverse();
body.AddRange(bits);
}
return Tlv(0x06, body.ToArray());
}
}
}
