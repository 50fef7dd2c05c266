/*
 * Exposes seven daily-record operations to map scripts as native functions; each one forwards its
 * game arguments to a web API and hands back the reply as a string. The handlers are private, so
 * Initialize is the only way they become reachable: it registers one delegate per operation with
 * Natives. Each handler takes the same path. It may swap the script's user id for
 * Connector.FixUserId, packs the ids into a ReqModel, and passes that with the secret key to
 * Connector.Post under its own endpoint path. Exceptions never reach the script and come back as
 * an error string instead.
 */
using System;
using Cirnix.JassNative.JassAPI;
using RalriRio.Common;

namespace RalriRio
{
    static class DailyManage
    {
        /// <summary>
        /// Request body given to Connector.Post. Every handler fills MapId, UserId, Character and
        /// DailyType. Only the two week handlers fill WeekDay, so it stays null for every other
        /// request.
        /// </summary>
        private sealed class ReqModel
        {
            public string MapId { get; set; }
            public string UserId { get; set; }
            public string Character { get; set; }
            public string DailyType { get; set; }
            public string WeekDay { get; set; }
            public string SecretKey { get; set; }
        }

        /// <summary>
        /// Registers each handler wrapped in its matching prototype delegate. The delegate's
        /// parameter order (MapId, UserId, SecretKey, Character, DailyType, then WeekDay for the
        /// week calls) is the order in which scripts must pass arguments.
        /// </summary>
        internal static void Initialize()
        {
            Natives.Add(new DailyCheckTodayPrototype(DailyCheckToday));
            Natives.Add(new DailyCountWeekPrototype(DailyCountWeek));
            Natives.Add(new DailyCountMonthPrototype(DailyCountMonth));
            Natives.Add(new DailyCheckTodayListPrototype(DailyCheckTodayList));
            Natives.Add(new DailyCountWeekListPrototype(DailyCountWeekList));
            Natives.Add(new DailyCountMonthListPrototype(DailyCountMonthList));
            Natives.Add(new DailySavePrototype(DailySave));
        }


        #region DailyCheckToday
        /// <summary>
        /// Declaring the signature as a delegate type lets Natives.Add receive the handler with
        /// exactly these Jass argument and return types.
        /// </summary>
        private delegate JassStringRet DailyCheckTodayPrototype(JassStringArg MapId,JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character, JassStringArg DailyType);
        private static JassStringRet DailyCheckToday(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character, JassStringArg DailyType)
        {
            try
            {
                // A non-empty FixUserId overrides whatever user id the script passed, in both the
                // body and the Post arguments. For example, script "A" with FixUserId "B" sends
                // "B", while a null or empty FixUserId keeps "A". The assignment compiles only
                // because JassStringArg converts implicitly from string, and the property
                // assignments below rely on the reverse conversion.
                if (!string.IsNullOrEmpty(Connector.FixUserId))
                {
                    UserId = Connector.FixUserId;
                }

                ReqModel req = new ReqModel()
                {
                    MapId = MapId,
                    UserId = UserId,
                    Character = Character,
                    DailyType = DailyType
                };

                // MapId and UserId go both into the body and as separate arguments to Post.
                // SecretKey goes only as an argument and is never copied into the body.
                return Connector.Post("api/UserDaily/LoadDay", req, SecretKey, MapId, UserId);
            }
            catch
            {
                // Unlike the week, month and save handlers, the two day lookups return the bare
                // message without the exception text, so a script cannot tell the cause of failure
                // from here.
                return "AlviDor서버에 접속할 수 없거나 저장이 실패하였습니다.";
            }
        }
        #endregion

        #region DailyCheckTodayList
        private delegate JassStringRet DailyCheckTodayListPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character, JassStringArg DailyType);
        /// <summary>
        /// Same flow as DailyCheckToday, differing only in the endpoint path.
        /// </summary>
        private static JassStringRet DailyCheckTodayList(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character, JassStringArg DailyType)
        {
            try
            {
                if (!string.IsNullOrEmpty(Connector.FixUserId))
                {
                    UserId = Connector.FixUserId;
                }

                ReqModel req = new ReqModel()
                {
                    MapId = MapId,
                    UserId = UserId,
                    Character = Character,
                    DailyType = DailyType
                };

                return Connector.Post("api/UserDaily/LoadDayList", req, SecretKey, MapId, UserId);
            }
            catch
            {
                return "AlviDor서버에 접속할 수 없거나 저장이 실패하였습니다.";
            }
        }
        #endregion

        #region DailyCountWeek
        private delegate JassStringRet DailyCountWeekPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character, JassStringArg DailyType, JassStringArg WeekDay);
        /// <summary>
        /// Adds WeekDay to the request. The string is forwarded unchanged, with no check on its
        /// format or range.
        /// </summary>
        private static JassStringRet DailyCountWeek(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character, JassStringArg DailyType, JassStringArg WeekDay)
        {
            try
            {
                if (!string.IsNullOrEmpty(Connector.FixUserId))
                {
                    UserId = Connector.FixUserId;
                }

                ReqModel req = new ReqModel()
                {
                    MapId = MapId,
                    UserId = UserId,
                    Character = Character,
                    DailyType = DailyType,
                    WeekDay = WeekDay
                };

                return Connector.Post("api/UserDaily/LoadWeek", req, SecretKey, MapId, UserId);
            }
            catch(Exception ex)
            {
                // The exception message is appended directly after the fixed text with no
                // separator. A failure reading "timeout" therefore arrives as the fixed text
                // immediately followed by "timeout".
                return "AlviDor서버에 접속할 수 없거나 저장이 실패하였습니다."+ex.Message;
            }
        }
        #endregion

        #region DailyCountWeekList
        private delegate JassStringRet DailyCountWeekListPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character, JassStringArg DailyType, JassStringArg WeekDay);
        /// <summary>
        /// Same flow as DailyCountWeek, including WeekDay, but sent to the list endpoint.
        /// </summary>
        private static JassStringRet DailyCountWeekList(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character, JassStringArg DailyType, JassStringArg WeekDay)
        {
            try
            {
                if (!string.IsNullOrEmpty(Connector.FixUserId))
                {
                    UserId = Connector.FixUserId;
                }

                ReqModel req = new ReqModel()
                {
                    MapId = MapId,
                    UserId = UserId,
                    Character = Character,
                    DailyType = DailyType,
                    WeekDay = WeekDay
                };

                return Connector.Post("api/UserDaily/LoadWeekList", req, SecretKey, MapId, UserId);
            }
            catch (Exception ex)
            {
                return "AlviDor서버에 접속할 수 없거나 저장이 실패하였습니다." + ex.Message;
            }
        }
        #endregion

        #region DailyCountMonth
        private delegate JassStringRet DailyCountMonthPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character, JassStringArg DailyType);
        /// <summary>
        /// Takes no WeekDay argument, so the month request carries WeekDay as null.
        /// </summary>
        private static JassStringRet DailyCountMonth(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character, JassStringArg DailyType)
        {
            try
            {
                if (!string.IsNullOrEmpty(Connector.FixUserId))
                {
                    UserId = Connector.FixUserId;
                }

                ReqModel req = new ReqModel()
                {
                    MapId = MapId,
                    Character = Character,
                    UserId = UserId,
                    DailyType = DailyType
                };

                return Connector.Post("api/UserDaily/LoadMonth", req, SecretKey, MapId, UserId);
            }
            catch (Exception ex)
            {
                return "AlviDor서버에 접속할 수 없거나 저장이 실패하였습니다." + ex.Message;
            }
        }
        #endregion

        #region DailyCountMonthList
        private delegate JassStringRet DailyCountMonthListPrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character, JassStringArg DailyType);
        /// <summary>
        /// Same flow as DailyCountMonth, sent to the list endpoint.
        /// </summary>
        private static JassStringRet DailyCountMonthList(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character, JassStringArg DailyType)
        {
            try
            {
                if (!string.IsNullOrEmpty(Connector.FixUserId))
                {
                    UserId = Connector.FixUserId;
                }

                ReqModel req = new ReqModel()
                {
                    MapId = MapId,
                    Character = Character,
                    UserId = UserId,
                    DailyType = DailyType
                };

                return Connector.Post("api/UserDaily/LoadMonthList", req, SecretKey, MapId, UserId);
            }
            catch (Exception ex)
            {
                return "AlviDor서버에 접속할 수 없거나 저장이 실패하였습니다." + ex.Message;
            }
        }
        #endregion

        #region DailySave
        private delegate JassStringRet DailySavePrototype(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character, JassStringArg DailyType);
        /// <summary>
        /// Uses the same argument set and flow as the lookups. Only the endpoint path distinguishes
        /// a save from a read, and the reply is passed back to the script unchanged.
        /// </summary>
        private static JassStringRet DailySave(JassStringArg MapId, JassStringArg UserId, JassStringArg SecretKey, JassStringArg Character, JassStringArg DailyType)
        {
            try
            {
                if (!string.IsNullOrEmpty(Connector.FixUserId))
                {
                    UserId = Connector.FixUserId;
                }

                ReqModel req = new ReqModel()
                {
                    MapId = MapId,
                    Character = Character,
                    UserId = UserId,
                    DailyType = DailyType
                };

                return Connector.Post("api/UserDaily/Save", req, SecretKey, MapId, UserId);
            }
            catch (Exception ex)
            {
                // Every failure ends as a returned string, never a thrown exception. A script that
                // needs to detect failure has to compare the reply against this text.
                return "AlviDor서버에 접속할 수 없거나 저장이 실패하였습니다." + ex.Message;
            }
        }
        #endregion
    }
}
