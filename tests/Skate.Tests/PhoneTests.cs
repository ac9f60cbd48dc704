using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Skate.Motion;
using Skate.Play;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;
using ZXing;
using ZXing.Common;

namespace Skate.Tests
{
    /// <summary>The phone page served by the game, and the phone app, over loopback.</summary>
    public class PhoneTests : World
    {
        readonly HttpClient _http = new HttpClient(new HttpClientHandler
        {
            // The game's certificate is self-signed.
            ServerCertificateCustomValidationCallback = (m, c, ch, e) => true,
        }) { BaseAddress = new Uri("https://127.0.0.1:8443"), Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>POSTs lines to the page's endpoint, then lets 0.1 s of frames take them in.</summary>
        string Post(string path, params string[] lines)
        {
            string reply = Fetch(HttpMethod.Post, path, string.Concat(lines.Select(l => l + "\n")));
            Engine.Step(6);
            return reply;
        }

        string Fetch(HttpMethod method, string path, string body = null)
        {
            var response = _http.Send(new HttpRequestMessage(method, path) { Content = body == null ? null : new StringContent(body) });
            return new System.IO.StreamReader(response.Content.ReadAsStream()).ReadToEnd();
        }

        /// <summary>n samples with gravity g (in g) and linear acceleration a.</summary>
        static string[] Samples(int n, Vector3 g, Vector3 a = default) => Enumerable.Range(0, n).Select(i =>
            Encoding.ASCII.GetString(MotionPacket.Encode(new MotionSample
            {
                sequence = i, gx = g.x, gy = g.y, gz = g.z, ax = a.x, ay = a.y, az = a.z,
            }))).ToArray();

        [Fact]
        public void PageSamplesAndCommandsDriveTheGameAndTheQrReadsBackTheUrl()
        {
            StartGame();
            // The listener makes its certificate on its own thread first, here under a culture
            // with another calendar.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("th-TH");
            Send("tap enter");
            string page = null;
            for (int i = 0; i < 100 && page == null; i++)
            {
                try { page = Fetch(HttpMethod.Get, "/"); }
                catch (HttpRequestException) { System.Threading.Thread.Sleep(100); }
            }
            CultureInfo.DefaultThreadCurrentCulture = null;
            Assert.Contains("devicemotion", page);
            var cert = X509CertificateLoader.LoadCertificate(System.IO.File.ReadAllBytes(System.IO.Path.Combine(DataDir, "skate-web-cert.pfx")));
            Assert.InRange(DateTime.Now, cert.NotBefore, cert.NotAfter);

            // The first 30 samples are the level pose; tilting forward and sideways pushes and steers.
            Vector3 level = new Vector3(0f, 0f, -1f);
            Post("/m", Samples(30, level));
            var skater = UnityEngine.Object.FindFirstObjectByType<SkateController>();
            for (int i = 0; i < 10; i++) Post("/m", Samples(6, new Vector3(0.34f, 0.34f, -0.87f)));
            string screen = Screen();
            Assert.Contains("LAN", screen);
            Assert.True(int.Parse(Regex.Match(screen, @"(\d+) km/h").Groups[1].Value) > 5);
            Assert.InRange(skater.transform.eulerAngles.y, 10f, 180f);

            // An upward jolt pops; the next reply names it.
            Post("/m", Samples(1, level, new Vector3(0f, 0f, 1.5f)));
            Assert.Contains(",pop,1,play,", Post("/m", Samples(6, level)));
            Assert.Equal(SkateState.Air, skater.State);
            Post("/m", Samples(6, level));

            // Rolling the right edge down after the pop is a heelflip.
            Vector3 rolled = new Vector3(0.26f, 0f, -0.97f);
            for (int i = 0; i < 3; i++) Post("/m", Samples(6, rolled));
            Assert.Contains(",heelflip,", Post("/m", Samples(6, rolled)));

            Post("/cal");
            var mapper = UnityEngine.Object.FindFirstObjectByType<MotionReceiver>().Mapper;
            Assert.False(mapper.Calibrated);

            // Calibrated held on its side, the phone still steers both ways.
            Post("/m", Samples(30, Vector3.right));
            Post("/m", Samples(6, new Vector3(0.94f, 0f, 0.34f)));
            Assert.True(mapper.RollDeg > 10f);
            Post("/m", Samples(6, new Vector3(0.94f, 0f, -0.34f)));
            Assert.True(mapper.RollDeg < -10f);

            Post("/m", "NAME,Zed", "PAUSE");
            Assert.EndsWith(",paused,Zed", Post("/m"));
            Assert.Contains("PAUSED", Screen());

            // Without a phone sending, the pause menu's entry opens the QR overlay.
            Engine.StepSeconds(1f);
            Send("click " + At("Connect phone as controller"));
            Assert.Contains("Connect your phone", Screen());
            var qr = (Texture2D)GUI.Textures.Single();
            Assert.Equal(UnityEngine.Object.FindFirstObjectByType<MotionReceiver>().WebUrl, Decode(qr));
            Send("click " + At("X"));
            Post("/m", "PAUSE");
            Assert.DoesNotContain("PAUSED", Screen());

            // The pill opens it as well.
            Engine.StepSeconds(1f);
            Send("click 1210 679");
            Assert.Contains("Connect your phone", Screen());

            Engine.StepSeconds(125f);
            Post("/m", "AGAIN");
            Assert.Contains("2:00", Screen());
        }

        /// <summary>Reads the code in a texture (rows from the bottom), drawn 8 pixels a module.</summary>
        static string Decode(Texture2D t)
        {
            const int k = 8;
            var px = t.GetPixels32();
            var lum = new byte[t.width * k * t.height * k];
            for (int y = 0; y < t.height * k; y++)
                for (int x = 0; x < t.width * k; x++)
                    lum[y * t.width * k + x] = px[(t.height - 1 - y / k) * t.width + x / k].r;
            var bitmap = new BinaryBitmap(new HybridBinarizer(
                new RGBLuminanceSource(lum, t.width * k, t.height * k, RGBLuminanceSource.BitmapFormat.Gray8)));
            return new ZXing.QrCode.QRCodeReader().decode(bitmap)?.Text;
        }

        [Fact]
        public void PhoneAppStreamsItsSensorsToTheTypedAddress()
        {
            using var game = new UdpClient(new IPEndPoint(IPAddress.Loopback, MotionPacket.DefaultPort));
            Scenes.RegisterPhone();
            SceneManager.LoadScene(0);
            Engine.Step(2);
            // The address field, in the middle under the title.
            Send("click 640 324", "type 127.0.0.1", "sensor gravity 0.3 0 -0.95");
            Assert.Contains("Sending to 127.0.0.1:47777", Screen());

            IPEndPoint from = null;
            byte[] last = null;
            while (game.Available > 0) last = game.Receive(ref from);
            Assert.True(MotionPacket.TryDecode(last, last.Length, out var s));
            Assert.Equal(0.3f, s.gx);
        }

        public override void Dispose()
        {
            base.Dispose();
            _http.Dispose();
            // The sensors belong to the phone app alone.
            GravitySensor.current = null;
            LinearAccelerationSensor.current = null;
            UnityEngine.InputSystem.Gyroscope.current = null;
        }
    }
}
