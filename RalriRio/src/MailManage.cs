/*
 * Fetches a player's mail list from the server and lets map script read it by index. InitMail
 * posts the map, user and character, replaces the shared static list with the decoded result and
 * returns its count, so it has to run before any field is read. GetMailItem, GetMailMsg and
 * GetMailid each read one field of the entry at an index. GetMailremove asks the server to delete
 * a mail by id and drops the matching local entry, which shifts the index of every later entry
 * down by one. The list is emptied at map end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Cirnix.JassNative.JassAPI;
using RalriRio.Common;
using Newtonsoft.Json;

namespace RalriRio
{
    internal class MailManage
    {
        /// <summary>
        /// Null until InitMail first runs; an index read from it stays valid only until the next
        /// InitMail or GetMailremove.
        /// </summary>
        private static List<MailModel> list;

        public class MailModel
        {
            public string _id { get; set; }
            public string msg { get; set; }
            public DateTime EndTime { get; set; }

            public string item { get; set; }
        }

        private delegate JassInteger InitMailPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey,
            JassStringArg Character);

        private delegate JassStringRet GetMailItemPrototype(JassInteger index);

        private delegate JassStringRet GetMailMsgPrototype(JassInteger index);

        private delegate JassStringRet GetMailidPrototype(JassInteger index);

        private delegate JassBoolean GetMailremovePrototype(JassStringArg MapId, JassStringArg UserId,
            JassStringArg SecretKey, JassStringArg Character, JassStringArg id);

        private static JassInteger InitMail(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey,
            JassStringArg Character)
        {
            try
            {
                // When Connector.FixUserId is set, it replaces the caller's user id for both the
                // request and the trace line.
                if (!string.IsNullOrEmpty(Connector.FixUserId)) UserId = Connector.FixUserId;

                Trace.WriteLine(JsonConvert.SerializeObject(new { MapId, UserId, Character, Local.LastHash }));

                var postdata = new ReqModel { MapId = MapId, UserId = UserId, Character = Character };
                // The list is replaced before the request, so a failed request leaves it empty
                // rather than holding the previous mails.
                list = new List<MailModel>();
                var res = JsonConvert.DeserializeObject<List<MailModel>>(Connector.Post("api/Mail/InitMail", postdata,
                    SecretKey, MapId, UserId));
                list.AddRange(res);
                // Returns the number of mails, or -1 from the catch when the post, the JSON
                // decoding or AddRange on a null result throws.
                return list.Count;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// An index outside 0 to Count minus 1, or a list that was never loaded, lands in the catch
        /// and returns a fixed error text instead of throwing into map script; GetMailMsg and
        /// GetMailid behave the same way for their fields.
        /// </summary>
        private static JassStringRet GetMailItem(JassInteger index)
        {
            try
            {
                return list[index].item;
            }
            catch
            {
                return "오류가 있습니다";
            }
        }

        private static JassStringRet GetMailMsg(JassInteger index)
        {
            try
            {
                return list[index].msg;
            }
            catch
            {
                return "오류가 있습니다";
            }
        }

        private static JassStringRet GetMailid(JassInteger index)
        {
            try
            {
                return list[index]._id;
            }
            catch
            {
                return "오류가 있습니다";
            }
        }

        private static JassBoolean GetMailremove(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey,
            JassStringArg Character, JassStringArg id)
        {
            try
            {
                if (!string.IsNullOrEmpty(Connector.FixUserId)) UserId = Connector.FixUserId;

                Trace.WriteLine(JsonConvert.SerializeObject(new { MapId, UserId, Character, Local.LastHash }));

                var postdata = new ReqModel { MapId = MapId, UserId = UserId, Character = Character, Id = id };
                var res = Connector.Post("api/Mail/GetMailremove", postdata, SecretKey, MapId, UserId);
                Trace.WriteLine("mail" + id+ res);
                // This runs whatever the server replied. FirstOrDefault yields null when no entry
                // has this id, and Remove then returns false without throwing, so an unknown id
                // leaves the list unchanged. Only the first match is removed.
                list.Remove(list.Where(e => e._id == id).FirstOrDefault());
                // True only when the reply equals the exact success text compared here; any other
                // reply gives false even though the local entry is already gone.
                return res == "성공";
            }
            catch
            {
                return false;
            }
        }

        private sealed class ReqModel
        {
            public string MapId { get; set; }

            public string UserId { get; set; }

            public string Character { get; set; }

            public string Id { get; set; }
            public string SecretKey { get; set; }
        }


        internal static void Initialize()
        {
            Natives.Add(new InitMailPrototype(InitMail));
            Natives.Add(new GetMailItemPrototype(GetMailItem));
            Natives.Add(new GetMailMsgPrototype(GetMailMsg));
            Natives.Add(new GetMailidPrototype(GetMailid));
            Natives.Add(new GetMailremovePrototype(GetMailremove));
        }

        /// <summary>
        /// The null check covers a map that ended before any InitMail call.
        /// </summary>
        internal static void OnMapEnd()
        {
            if (list != null)
                list.Clear();
        }
    }
}
