/*
 * Exposes group-management operations to map script as native functions. Each handler forwards the
 * script's arguments to a server endpoint through Common.Connector.Post and turns the text reply
 * into an integer, boolean, real or string. Initialize registers every handler. Lists are read in
 * two steps: a fetch call stores the server's list in a static field and returns its count or a
 * negative code, then index-based getters read entries from that stored list until the next fetch
 * replaces it. Every handler catches exceptions and returns a fallback value, so no exception
 * reaches the script.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Cirnix.JassNative;
using Cirnix.JassNative.JassAPI;
using Newtonsoft.Json;

namespace RalriRio
{
    /// <summary>
    /// Holds the native handlers, their delegate signatures and the shared request body. It also
    /// holds the two lists that connect each fetch call to its index-based readers.
    /// </summary>
    internal static class GroupManage
    {
        /// <summary>
        /// Filled only by GetGroupMembers and read by index in GetGroupMember. It is emptied at the
        /// start of each fetch, so after a failed fetch the readers see an empty list rather than
        /// stale members.
        /// </summary>
        private static List<string> GroupMembers = new List<string>();
        /// <summary>
        /// Shared by GetWaitingLists and GetGroupWaitingLists, which fill it, and by the four
        /// WaitingUserId/WaitingUserMemo readers. Each entry pairs a user id (Key) with that user's
        /// memo (Value). Index i refers to the same user in both the id reader and the memo reader
        /// until the next fetch.
        /// </summary>
        private static List<KeyValuePair<string, string>> WaitingList = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Fetches the group's member list into GroupMembers and returns how many there are, or a
        /// negative code. -1 and -2 stand for two fixed server replies, and -999 stands for any
        /// exception. Script should check for a positive count, then read entries 0 to count-1 with
        /// GetGroupMember.
        /// </summary>
        private static JassInteger GetGroupMembers(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey)
        {
            try
            {
                // A non-empty FixUserId on the connector overrides whatever id the script passed.
                // The replaced value goes both into the request body and into the extra Post
                // arguments, so the server sees a single consistent user.
                if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
                {
                    UserId = Common.Connector.FixUserId;
                }
                // Traces the map id, the effective user id and Common.Local.LastHash before the
                // request. This lets the trace output show exactly which identity each call used.
                Trace.WriteLine(JsonConvert.SerializeObject(new
                {
                    MapId,
                    UserId,
                    LastHash = Common.Local.LastHash
                }));

                // Only MapId and UserId are set, so the other ReqModel fields keep their defaults:
                // null for the strings and 0 for the floats.
                ReqModel args = new ReqModel { MapId = MapId, UserId = UserId };

                // Cleared before the request is sent. If Post throws, or the reply is one of the
                // known error messages, the list stays empty and GetGroupMember then returns its
                // error string for every index.
                GroupMembers.Clear();
                // The reply is compared as an exact string, so an error message that differs by
                // even one character falls through to JSON parsing. If that parse then fails, the
                // call returns -999.
                string result = Common.Connector.Post("api/GroupManage/GetGroupMembers", args, SecretKey, MapId, UserId);
                // This reply maps to -1. The same string and code are used by every fetch in this
                // class.
                if (result == "JN코드가 맞지 않거나 없습니다.")
                {
                    return -1;
                }
                if (result == "가입되지 않은 유저")
                {
                    return -2;
                }
                // Expects a JSON array of strings. A reply of "null" produces a null list, and
                // AddRange(null) then throws, so that case ends in -999.
                List<string> Group = JsonConvert.DeserializeObject<List<string>>(result);

                // The items are appended to the list just cleared rather than replacing the field.
                // Any code holding a reference to GroupMembers keeps seeing the current contents.
                GroupMembers.AddRange(Group);

                // A successful fetch of an empty group returns 0. This cannot be confused with the
                // negative error codes.
                return GroupMembers.Count;
            }
            catch (Exception e)
            {
                // Exceptions go to Trace only. The caller sees nothing but -999.
                Trace.WriteLine(e);
                return -999;
            }
        }

        /// <summary>
        /// Returns the member id at a zero-based Index from the last GetGroupMembers result. A
        /// negative or too-large index throws inside List's indexer, and the catch turns that into
        /// the fixed error string.
        /// </summary>
        private static JassStringRet GetGroupMember(JassInteger Index)
        {
            try
            {
                return GroupMembers[Index];
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                // The same fixed error string is returned by every index reader here. A script
                // cannot tell a bad index from an empty list.
                return "에러";
            }
        }

        /// <summary>
        /// Fetches pending join requests into WaitingList and returns their count. It adds a third
        /// error code, -3, for the reply that means the caller is not allowed to see the list. The
        /// codes -1, -2 and -999 mean the same as in GetGroupMembers.
        /// </summary>
        private static JassInteger GetWaitingLists(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey)
        {
            try
            {
                if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
                {
                    UserId = Common.Connector.FixUserId;
                }
                Trace.WriteLine(JsonConvert.SerializeObject(new
                {
                    MapId,
                    UserId,
                    LastHash = Common.Local.LastHash
                }));

                ReqModel args = new ReqModel { MapId = MapId, UserId = UserId };

                // Clears the current list before posting, so a failed call leaves no stale
                // entries. A successful call then replaces the field with a new list.
                WaitingList.Clear();
                string result = Common.Connector.Post("api/GroupManage/GetWaitingLists", args, SecretKey, MapId, UserId);
                if (result == "JN코드가 맞지 않거나 없습니다.")
                {
                    return -1;
                }
                if (result == "가입되지 않은 유저")
                {
                    return -2;
                }
                if (result == "관리자가 아닙니다.")
                {
                    return -3;
                }
                // The reply must be a JSON object that maps user ids to memos. ToList turns it
                // into key/value pairs whose indices follow the dictionary's enumeration order. A
                // JSON "null" makes ToList throw, which ends in -999.
                WaitingList = JsonConvert.DeserializeObject<Dictionary<string, string>>(result).ToList();

                // This count is the exclusive upper bound for the Index arguments of the
                // waiting-user readers.
                return WaitingList.Count;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                return -999;
            }
        }

        /// <summary>
        /// Posts to the same endpoint, clears and refills the same WaitingList, and returns the
        /// same codes as GetWaitingLists. Either fetch therefore feeds both the GetWaitingUser* and
        /// GetGroupWaitingUser* readers.
        /// </summary>
        private static JassInteger GetGroupWaitingLists(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey)
        {
            try
            {
                if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
                {
                    UserId = Common.Connector.FixUserId;
                }
                Trace.WriteLine(JsonConvert.SerializeObject(new
                {
                    MapId,
                    UserId,
                    LastHash = Common.Local.LastHash
                }));

                ReqModel args = new ReqModel { MapId = MapId, UserId = UserId };

                WaitingList.Clear();
                string result = Common.Connector.Post("api/GroupManage/GetWaitingLists", args, SecretKey, MapId, UserId);
                if (result == "JN코드가 맞지 않거나 없습니다.")
                {
                    return -1;
                }
                if (result == "가입되지 않은 유저")
                {
                    return -2;
                }
                if (result == "관리자가 아닙니다.")
                {
                    return -3;
                }
                WaitingList = JsonConvert.DeserializeObject<Dictionary<string, string>>(result).ToList();

                return WaitingList.Count;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                return -999;
            }
        }

        /// <summary>
        /// Returns the user id (Key) of the waiting entry at Index. An index outside 0 to count-1
        /// gives the error string.
        /// </summary>
        private static JassStringRet GetWaitingUserId(JassInteger Index)
        {
            try
            {
                return WaitingList[Index].Key;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                return "에러";
            }
        }

        /// <summary>
        /// Reads the same WaitingList field as GetWaitingUserId, so both return identical results
        /// for the same Index.
        /// </summary>
        private static JassStringRet GetGroupWaitingUserId(JassInteger Index)
        {
            try
            {
                return WaitingList[Index].Key;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                return "에러";
            }
        }

        /// <summary>
        /// Returns the memo (Value) that the waiting user at Index sent with their request. Memo
        /// and id at the same Index always belong to one entry.
        /// </summary>
        private static JassStringRet GetWaitingUserMemo(JassInteger Index)
        {
            try
            {
                return WaitingList[Index].Value;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                return "에러";
            }
        }

        /// <summary>
        /// Reads WaitingList[Index].Value exactly as GetWaitingUserMemo does.
        /// </summary>
        private static JassStringRet GetGroupWaitingUserMemo(JassInteger Index)
        {
            try
            {
                return WaitingList[Index].Value;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                return "에러";
            }
        }

        /// <summary>
        /// Asks the server whether the effective user manages the group and parses the reply as a
        /// JSON boolean. Anything unparseable, such as an error message string, throws and is
        /// returned as false. So false covers both "not a manager" and "request failed".
        /// </summary>
        private static JassBoolean IsManager(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey)
        {
            try
            {
                if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
                {
                    UserId = Common.Connector.FixUserId;
                }
                ReqModel args = new ReqModel { MapId = MapId, UserId = UserId };
                // DeserializeObject<bool> accepts a JSON true or false. A reply that parses as
                // null cannot become a bool and throws into the catch.
                return JsonConvert.DeserializeObject<bool>(Common.Connector.Post("api/GroupManage/IsManager", args, SecretKey, MapId, UserId));
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                return false;
            }
        }

        /// <summary>
        /// Same request and result handling as IsManager, against the same endpoint.
        /// </summary>
        private static JassBoolean GroupIsManager(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey)
        {
            try
            {
                if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
                {
                    UserId = Common.Connector.FixUserId;
                }
                ReqModel args = new ReqModel { MapId = MapId, UserId = UserId };
                return JsonConvert.DeserializeObject<bool>(Common.Connector.Post("api/GroupManage/IsManager", args, SecretKey, MapId, UserId));
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                return false;
            }
        }

        /// <summary>
        /// Asks the server to remove the effective user from their group and returns the parsed
        /// boolean reply. Exceptions and non-boolean replies both give false.
        /// </summary>
        private static JassBoolean UserOut(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey)
        {
            try
            {
                if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
                {
                    UserId = Common.Connector.FixUserId;
                }
                ReqModel args = new ReqModel { MapId = MapId, UserId = UserId };
                return JsonConvert.DeserializeObject<bool>(Common.Connector.Post("api/GroupManage/UserOut", args, SecretKey, MapId, UserId));
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                return false;
            }
        }

        /// <summary>
        /// Identical in request and handling to UserOut.
        /// </summary>
        private static JassBoolean GroupUserOut(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey)
        {
            try
            {
                if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
                {
                    UserId = Common.Connector.FixUserId;
                }
                ReqModel args = new ReqModel { MapId = MapId, UserId = UserId };
                return JsonConvert.DeserializeObject<bool>(Common.Connector.Post("api/GroupManage/UserOut", args, SecretKey, MapId, UserId));
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                return false;
            }
        }

        /// <summary>
        /// Removes TargetId from the group on behalf of the effective user, who goes in UserId.
        /// Only the caller's id is swapped by FixUserId; TargetId is sent exactly as given.
        /// </summary>
        private static JassBoolean KickOut(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg TargetId)
        {
            try
            {
                if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
                {
                    UserId = Common.Connector.FixUserId;
                }
                // TargetId is the only extra field the kick-out request adds to the map and user
                // ids.
                ReqModel args = new ReqModel { MapId = MapId, UserId = UserId, TargetId = TargetId };
                return JsonConvert.DeserializeObject<bool>(Common.Connector.Post("api/GroupManage/KickOut", args, SecretKey, MapId, UserId));
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                return false;
            }
        }

        /// <summary>
        /// Same request, body and result handling as KickOut.
        /// </summary>
        private static JassBoolean GroupKickOut(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg TargetId)
        {
            try
            {
                if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
                {
                    UserId = Common.Connector.FixUserId;
                }
                ReqModel args = new ReqModel { MapId = MapId, UserId = UserId, TargetId = TargetId };
                return JsonConvert.DeserializeObject<bool>(Common.Connector.Post("api/GroupManage/KickOut", args, SecretKey, MapId, UserId));
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                return false;
            }
        }

        /// <summary>
        /// Returns the server's reply for the group's last leave time as text. The format argument
        /// goes in ReqModel.Format. The reply is passed through without any checks, so a server
        /// error message comes back as an ordinary string. Only an exception produces the fixed
        /// error string.
        /// </summary>
        private static JassStringRet GroupLastOutDate(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg format)
        {
            try
            {
                if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
                {
                    UserId = Common.Connector.FixUserId;
                }
                ReqModel args = new ReqModel { MapId = MapId, UserId = UserId, Format = format };
                return Common.Connector.Post("api/GroupManage/GroupLastOutDate", args, SecretKey, MapId, UserId);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                return "에러";
            }
        }

        /// <summary>
        /// Returns the server's reply parsed with int.Parse. Any parse failure, including an
        /// error-message reply or a number outside the Int32 range, is traced and turns into -999.
        /// </summary>
        private static JassInteger JNGroupLastOutUnixDate(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey)
        {
            try
            {
                if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
                {
                    UserId = Common.Connector.FixUserId;
                }
                ReqModel args = new ReqModel { MapId = MapId, UserId = UserId };
                return int.Parse(Common.Connector.Post("api/GroupManage/GroupLastOutUnixDate", args, SecretKey, MapId, UserId));
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                return -999;
            }
        }

        /// <summary>
        /// Approves the pending request of TargetId for the effective user's group. TargetId would
        /// typically come from GetWaitingUserId. Returns the parsed boolean reply, or false on any
        /// failure.
        /// </summary>
        private static JassBoolean ApprovalJoin(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg TargetId)
        {
            try
            {
                if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
                {
                    UserId = Common.Connector.FixUserId;
                }
                ReqModel args = new ReqModel { MapId = MapId, UserId = UserId, TargetId = TargetId };
                return JsonConvert.DeserializeObject<bool>(Common.Connector.Post("api/GroupManage/ApprovalJoin", args, SecretKey, MapId, UserId));
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                return false;
            }
        }

        /// <summary>
        /// Same request and result handling as ApprovalJoin.
        /// </summary>
        private static JassBoolean GroupApprovalJoin(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg TargetId)
        {
            try
            {
                if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
                {
                    UserId = Common.Connector.FixUserId;
                }
                ReqModel args = new ReqModel { MapId = MapId, UserId = UserId, TargetId = TargetId };
                return JsonConvert.DeserializeObject<bool>(Common.Connector.Post("api/GroupManage/ApprovalJoin", args, SecretKey, MapId, UserId));
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                return false;
            }
        }

        /// <summary>
        /// Sends a join request from the effective user to GroupId with a free-text Memo and
        /// returns the server's raw reply text. The group id travels in the TargetId field because
        /// ReqModel has no field of its own for it.
        /// </summary>
        private static JassStringRet JoinRequest(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg GroupId, JassStringArg Memo)
        {
            try
            {
                if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
                {
                    UserId = Common.Connector.FixUserId;
                }
                // Memo is the text that later shows up as the Value of this user's entry in a
                // waiting-list fetch.
                ReqModel args = new ReqModel { MapId = MapId, UserId = UserId, TargetId = GroupId, Memo = Memo };
                return Common.Connector.Post("api/GroupManage/JoinRequest", args, SecretKey, MapId, UserId);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                return "에러";
            }
        }

        /// <summary>
        /// Same request and raw-text result as JoinRequest.
        /// </summary>
        private static JassStringRet GroupJoinRequest(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg GroupId, JassStringArg Memo)
        {
            try
            {
                if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
                {
                    UserId = Common.Connector.FixUserId;
                }
                ReqModel args = new ReqModel { MapId = MapId, UserId = UserId, TargetId = GroupId, Memo = Memo };
                return Common.Connector.Post("api/GroupManage/JoinRequest", args, SecretKey, MapId, UserId);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                return "에러";
            }
        }

        /// <summary>
        /// Sends a free-text Log entry for the group and returns the server's raw reply.
        /// </summary>
        private static JassStringRet GroupManageLog(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Log)
        {
            try
            {
                if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
                {
                    UserId = Common.Connector.FixUserId;
                }
                Trace.WriteLine(JsonConvert.SerializeObject(new
                {
                    MapId,
                    UserId,
                    LastHash = Common.Local.LastHash
                }));

                ReqModel args = new ReqModel { MapId = MapId, UserId = UserId, Log = Log };
                return Common.Connector.Post("api/GroupManage/GroupManageLog", args, SecretKey, MapId, UserId);
            }
            catch
            {
                return "AlviDor서버에 접속할 수 없거나 저장이 실패하였습니다.";
            }
        }

        /// <summary>
        /// Stores the string Set under the named Field for the group and returns the server's reply
        /// text. The value goes in ReqModel.Set, which is the string slot. The numeric handlers use
        /// Add and Set2 instead.
        /// </summary>
        private static JassStringRet GroupStringSet(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Field, JassStringArg Set)
        {
            try
            {
                if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
                {
                    UserId = Common.Connector.FixUserId;
                }
                Trace.WriteLine(JsonConvert.SerializeObject(new
                {
                    MapId,
                    UserId,
                    LastHash = Common.Local.LastHash
                }));

                ReqModel args = new ReqModel { MapId = MapId, UserId = UserId, Field = Field, Set = Set };
                return Common.Connector.Post("api/GroupManage/GroupStringSet", args, SecretKey, MapId, UserId);
            }
            catch
            {
                return "AlviDor서버에 접속할 수 없거나 저장이 실패하였습니다.";
            }
        }

        /// <summary>
        /// Adds the real value Set to the numeric Field on the server and returns the reply text.
        /// The value is stored in ReqModel.Add, a float, so the server receives a number rather
        /// than text.
        /// </summary>
        private static JassStringRet GroupNumberAdd(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Field, JassRealArg Set)
        {
            try
            {
                if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
                {
                    UserId = Common.Connector.FixUserId;
                }
                Trace.WriteLine(JsonConvert.SerializeObject(new
                {
                    MapId,
                    UserId,
                    LastHash = Common.Local.LastHash
                }));

                ReqModel args = new ReqModel { MapId = MapId, UserId = UserId, Field = Field, Add = Set };
                return Common.Connector.Post("api/GroupManage/GroupNumberAdd", args, SecretKey, MapId, UserId);
            }
            catch
            {
                return "AlviDor서버에 접속할 수 없거나 저장이 실패하였습니다.";
            }
        }

        /// <summary>
        /// Reads the named Field as text and returns the reply unchanged. On failure the returned
        /// message string is indistinguishable from a stored value.
        /// </summary>
        private static JassStringRet GroupStringGet(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Field)
        {
            try
            {
                if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
                {
                    UserId = Common.Connector.FixUserId;
                }
                Trace.WriteLine(JsonConvert.SerializeObject(new
                {
                    MapId,
                    UserId,
                    LastHash = Common.Local.LastHash
                }));

                ReqModel args = new ReqModel { MapId = MapId, UserId = UserId, Field = Field };
                return Common.Connector.Post("api/GroupManage/GroupStringGet", args, SecretKey, MapId, UserId);
            }
            catch
            {
                return "AlviDor서버에 접속할 수 없거나 저장이 실패하였습니다.";
            }
        }

        /// <summary>
        /// Reads the named numeric Field and parses the reply with float.Parse. Parsing follows the
        /// current culture's number format.
        /// </summary>
        private static JassRealRet GroupNumberGet(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Field)
        {
            try
            {
                if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
                {
                    UserId = Common.Connector.FixUserId;
                }
                Trace.WriteLine(JsonConvert.SerializeObject(new
                {
                    MapId,
                    UserId,
                    LastHash = Common.Local.LastHash
                }));

                ReqModel args = new ReqModel { MapId = MapId, UserId = UserId, Field = Field };
                return float.Parse(Common.Connector.Post("api/GroupManage/GroupNumberGet", args, SecretKey, MapId, UserId));
            }
            catch
            {
                // Every failure becomes -2.0: no connection, an error-message reply, or an
                // unparseable number. Nothing is traced.
                return -2.0f;
            }
        }

        /// <summary>
        /// Overwrites the numeric Field with Set and returns the reply text. It differs from
        /// GroupNumberAdd only in the endpoint and in sending the value through Set2 instead of
        /// Add.
        /// </summary>
        private static JassStringRet GroupNumberSet(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Field, JassRealArg Set)
        {
            try
            {
                if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
                {
                    UserId = Common.Connector.FixUserId;
                }
                Trace.WriteLine(JsonConvert.SerializeObject(new
                {
                    MapId,
                    UserId,
                    LastHash = Common.Local.LastHash
                }));

                ReqModel args = new ReqModel { MapId = MapId, UserId = UserId, Field = Field, Set2 = Set };
                return Common.Connector.Post("api/GroupManage/GroupNumberSet", args, SecretKey, MapId, UserId);
            }
            catch
            {
                return "AlviDor서버에 접속할 수 없거나 저장이 실패하였습니다.";
            }
        }

        /// <summary>
        /// Returns the server's text describing the group the effective user has joined, passed
        /// through unchanged.
        /// </summary>
        private static JassStringRet UserJoinGroupInfo(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey)
        {
            try
            {
                if (!string.IsNullOrEmpty(Common.Connector.FixUserId))
                {
                    UserId = Common.Connector.FixUserId;
                }
                Trace.WriteLine(JsonConvert.SerializeObject(new
                {
                    MapId,
                    UserId,
                    LastHash = Common.Local.LastHash
                }));

                ReqModel args = new ReqModel { MapId = MapId, UserId = UserId };
                return Common.Connector.Post("api/GroupManage/UserJoinGroupInfo", args, SecretKey, MapId, UserId);
            }
            catch
            {
                return "AlviDor서버에 접속할 수 없거나 저장이 실패하였습니다.";
            }
        }
        /// <summary>
        /// Registers every handler through Natives.Add, each wrapped in the delegate type with its
        /// matching signature. This must run before script calls any of these natives. The order of
        /// the calls does not matter, since each registration stands alone.
        /// </summary>
        internal static void Initialize()
        {
            Natives.Add(new UserJoinGroupInfoPrototype(UserJoinGroupInfo));
            Natives.Add(new GroupNumberGetPrototype(GroupNumberGet));
            Natives.Add(new GroupStringGetPrototype(GroupStringGet));
            Natives.Add(new GroupNumberAddPrototype(GroupNumberAdd));
            Natives.Add(new GroupNumberSetPrototype(GroupNumberSet));
            Natives.Add(new GroupStringSetPrototype(GroupStringSet));
            Natives.Add(new GroupManageLogPrototype(GroupManageLog));

            // These handlers share the static lists. Each Get*Lists/GetGroupMembers fetch has to
            // happen before its index readers return anything but the error string.
            Natives.Add(new GetGroupMembersPrototype(GetGroupMembers));
            Natives.Add(new GetGroupMemberPrototype(GetGroupMember));
            Natives.Add(new GetWaitingListsPrototype(GetWaitingLists));
            Natives.Add(new GetWaitingUserIdPrototype(GetWaitingUserId));
            Natives.Add(new GetWaitingUserMemoPrototype(GetWaitingUserMemo));
            Natives.Add(new IsManagerPrototype(IsManager));
            Natives.Add(new UserOutPrototype(UserOut));
            Natives.Add(new KickOutPrototype(KickOut));
            Natives.Add(new ApprovalJoinPrototype(ApprovalJoin));
            Natives.Add(new JoinRequestPrototype(JoinRequest));

            // The Group-prefixed handlers here run the same requests as their unprefixed
            // counterparts above. GroupLastOutDate and JNGroupLastOutUnixDate have no unprefixed
            // twin.
            Natives.Add(new GetGroupWaitingListsPrototype(GetGroupWaitingLists));
            Natives.Add(new GetGroupWaitingUserIdPrototype(GetGroupWaitingUserId));
            Natives.Add(new GetGroupWaitingUserMemoPrototype(GetGroupWaitingUserMemo));
            Natives.Add(new GroupIsManagerPrototype(GroupIsManager));
            Natives.Add(new GroupUserOutPrototype(GroupUserOut));
            Natives.Add(new GroupKickOutPrototype(GroupKickOut));
            Natives.Add(new GroupApprovalJoinPrototype(GroupApprovalJoin));
            Natives.Add(new GroupJoinRequestPrototype(GroupJoinRequest));
            Natives.Add(new GroupLastOutDatePrototype(GroupLastOutDate));
            Natives.Add(new JNGroupLastOutUnixDatePrototype(JNGroupLastOutUnixDate));
        }

        #region ReqModel
        /// <summary>
        /// Request body shared by all endpoints. Each handler sets only the fields its endpoint
        /// needs and leaves the rest at their defaults.
        /// </summary>
        public class ReqModel
        {
            public string MapId { get; set; }
            public string UserId { get; set; }
            public string Field { get; set; }
            public string Memo { get; set; }
            public string Log { get; set; }
            /// <summary>
            /// Used for string values (GroupStringSet). Numbers go through Add or Set2 so that they
            /// stay floats.
            /// </summary>
            public string Set { get; set; }
            /// <summary>
            /// Holds the other user for KickOut and ApprovalJoin. For the join-request handlers it
            /// holds the group id.
            /// </summary>
            public string TargetId { get; set; }
            public string Format { get; set; }
            /// <summary>
            /// Amount sent by GroupNumberAdd. It stays 0 in every other request.
            /// </summary>
            public float Add { get; set; }
            /// <summary>
            /// Value sent by GroupNumberSet. It stays 0 in every other request.
            /// </summary>
            public float Set2 { get; set; }
            public string Get { get; set; }
        }
        #endregion

        #region Prototypes
        /// <summary>
        /// Delegate types passed to Natives.Add. Each one has the same parameter and return types
        /// as the handler wrapped in it in Initialize.
        /// </summary>
        private delegate JassBoolean ApprovalJoinPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg TargetId);
        private delegate JassStringRet GetGroupMemberPrototype(JassInteger Index);
        private delegate JassInteger GetGroupMembersPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey);
        private delegate JassInteger GetGroupWaitingListsPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey);
        private delegate JassStringRet GetGroupWaitingUserIdPrototype(JassInteger Index);
        private delegate JassStringRet GetGroupWaitingUserMemoPrototype(JassInteger Index);
        private delegate JassInteger GetWaitingListsPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey);
        private delegate JassStringRet GetWaitingUserIdPrototype(JassInteger Index);
        private delegate JassStringRet GetWaitingUserMemoPrototype(JassInteger Index);
        private delegate JassBoolean GroupApprovalJoinPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg TargetId);
        private delegate JassBoolean GroupIsManagerPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey);
        private delegate JassStringRet GroupJoinRequestPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg GroupId, JassStringArg Memo);
        private delegate JassBoolean GroupKickOutPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg TargetId);
        private delegate JassStringRet GroupLastOutDatePrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg format);
        private delegate JassStringRet GroupManageLogPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Log);
        private delegate JassStringRet GroupNumberAddPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Field, JassRealArg Set);
        private delegate JassRealRet GroupNumberGetPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Field);
        private delegate JassStringRet GroupNumberSetPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Field, JassRealArg Set);
        private delegate JassStringRet GroupStringGetPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Field);
        private delegate JassStringRet GroupStringSetPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Field, JassStringArg Set);
        private delegate JassBoolean GroupUserOutPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey);
        private delegate JassBoolean IsManagerPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey);
        private delegate JassInteger JNGroupLastOutUnixDatePrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey);
        private delegate JassStringRet JoinRequestPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg GroupId, JassStringArg Memo);
        private delegate JassBoolean KickOutPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg TargetId);
        private delegate JassStringRet UserJoinGroupInfoPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey);
        private delegate JassBoolean UserOutPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey);
        #endregion
    }
}
