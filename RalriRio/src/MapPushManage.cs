/*
 * Receives notice messages for a map over a WebSocket and hands them to map script one at a time.
 * PushReg starts RunSocket, which connects with the map id in a request header. It then turns each
 * complete JSON message into a type||title||Link string and adds it to a concurrent queue.
 * GetPushMessage polls that queue, which is the only data the receive loop and the script share.
 * CloseSocket runs before each new connection and at map end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Cirnix.JassNative.JassAPI;
using RalriRio.Common;
using Newtonsoft.Json.Linq;

namespace RalriRio
{
    internal static class MapPushManage
    {
        private delegate JassStringRet GetPushMessagePrototype();

        private static readonly ConcurrentQueue<string> GlobalMessage = new ConcurrentQueue<string>();
        private delegate void PushRegPrototype(JassStringArg MapId);

        private static ClientWebSocket client;

        /// <summary>
        /// This is async void, so PushReg returns at once and every exception has to be caught
        /// here. Each call closes the previous client, which ends its loop, and makes a new one.
        /// </summary>
        private static async void RunSocket(string MapId)
        {
            try
            {
                Trace.WriteLine("공지소켓 준비");
                var url = Connector.SocketUrl();
                var address = $"ws://{url}:5000";
                CloseSocket();
                // The loop reads through the local socket, so it keeps using its own instance
                // after CloseSocket nulls the client field or a later call replaces it. Aborting
                // that instance makes ReceiveAsync throw, which ends the loop in the catch.
                var socket = client = new ClientWebSocket();
                client.Options.SetRequestHeader("MapId", MapId);
                await client.ConnectAsync(new Uri(address + "/Notice"), CancellationToken.None);
                while (true)
                {
                    // One receive reads at most 4096 bytes, so the parts of a longer or split
                    // message are joined until its end before it is parsed.
                    var buffer = new byte[4096];
                    var message = new List<byte>();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        message.AddRange(new ArraySegment<byte>(buffer, 0, result.Count));
                    } while (!result.EndOfMessage);
                    // A close frame arrives with no payload, so parsing the empty text throws and
                    // the loop ends through the general catch.
                    var jobject = JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));

                    Trace.WriteLine("공지 푸쉬 받음");
                    // A missing key concatenates as empty text, so {"type":"a","title":"b"} is
                    // queued as a||b||.
                    GlobalMessage.Enqueue(jobject["type"] + "||" + jobject["title"] + "||" + jobject["Link"]);
                }
            }
            catch (PlatformNotSupportedException)
            {
                // When ClientWebSocket is not supported on this system, a message box is shown and
                // the whole game process ends.
                System.Windows.Forms.MessageBox.Show("현재의 OS에서는 사용이 불가능하십니다. OS를 업데이트 해주세요");
                Process.GetCurrentProcess().Kill();
            }

            catch (Exception ex)
            {
                if (ex.InnerException != null)Trace.WriteLine(ex.InnerException.Message);
                Trace.WriteLine("공지소켓 오류");
                Trace.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Returns the oldest queued notice, or an empty string when none is waiting; each call
        /// takes at most one.
        /// </summary>
        private static JassStringRet GetPushMessage()
        {
            if (GlobalMessage.TryDequeue(out var result))
                return result;
            return string.Empty;
        }


        private static void PushReg(JassStringArg MapId)
        {
            RunSocket(MapId);
        }

        internal static void Initialize()
        {
            Natives.Add(new PushRegPrototype(PushReg));
            Natives.Add(new GetPushMessagePrototype(GetPushMessage));
        }

        internal static void OnGameLoad()
        {
        }

        internal static void OnMapLoad()
        {
        }

        private static void CloseSocket()
        {
            // On the first call client is still null, so Abort throws and the empty catch swallows
            // it; the finally always leaves the field null.
            try
            {
                client.Abort();
                client.Dispose();
            }
            catch
            {
            }
            finally
            {
                client = null;
            }
        }

        internal static void OnMapEnd()
        {
            CloseSocket();
        }
    }
}
