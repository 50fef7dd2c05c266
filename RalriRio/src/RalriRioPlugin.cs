using Cirnix.JassNative.Plugin;
using RalriRio.Common;
using RalriRio.ObjectSeries;

namespace RalriRio
{
    /// <summary>
    /// The class the script runtime starts: it hands each moment of the game on to the classes
    /// that keep natives.
    /// </summary>
    public class RalriRioPlugin : IPlugin
    {
        public void Initialize()
        {
            Connector.Initialize();
            RPG.Initialize();
            AreastealManage.Initialize();
            DailyManage.Initialize();
            GroupManage.Initialize();
            MailManage.Initialize();
            MapPushManage.Initialize();
            PVP.Initialize();
            PrivateScoreManage.Initialize();
            ObjectCharacter.Initialize();
            ObjectCharacterShare.Initialize();
            ObjectMap.Initialize();
        }

        public void OnGameLoad()
        {
            MapPushManage.OnGameLoad();
            PrivateScoreManage.OnGameLoad();
        }

        public void OnMapLoad()
        {
            // Every signed request needs the loaded map's hash.
            Local.GetHash();
            Connector.OnMapLoad();
            MapPushManage.OnMapLoad();
            PrivateScoreManage.OnMapLoad();
            ObjectCharacter.OnMapLoad();
        }

        public void OnMapEnd()
        {
            AreastealManage.OnMapEnd();
            MailManage.OnMapEnd();
            MapPushManage.OnMapEnd();
            PVP.OnMapEnd();
            PrivateScoreManage.OnMapEnd();
            ObjectCharacter.OnMapEnd();
            ObjectMap.OnMapEnd();
        }
    }
}
