/*
 * A chat line: sender name (empty for the server), sender object id, stars, bubble time,
 * recipient (set for a /tell) and text. A server line whose text carries one of the components'
 * envelopes goes to that component and is not shown; any other line goes to the chat box, with a
 * speech bubble over the sender when the bubble time is set, and a /tell is kept as a whisper.
 */
using RenlaLio.Game;
using RenlaLio.Game.Components.Ascendency;
using RenlaLio.Game.Components.BattlePass;
using RenlaLio.Game.Components.Bestiary;
using RenlaLio.Game.Components.Crates;
using RenlaLio.Game.Components.Daily;
using RenlaLio.Game.Components.Exaltations;
using RenlaLio.Game.Components.Forge;
using RenlaLio.Game.Components.FortuneWheel;
using RenlaLio.Game.Components.Guild;
using RenlaLio.Game.Components.Hud;
using RenlaLio.Game.Components.Hud.Chat;
using RenlaLio.Game.Components.Hud.Inventory;
using RenlaLio.Game.Components.ItemAlbum;
using RenlaLio.Game.Components.Market;
using RenlaLio.Game.Components.KeyShop;
using RenlaLio.Game.Components.Notifications;
using RenlaLio.Game.Components.PotionStorage;
using RenlaLio.Game.Components.SkillTree;
using RenlaLio.Game.Components.Wardrobe;
using RenlaLio.Game.Components.Wiki;
using RenlaLio.Ui.Chat;
using RenlaLio.Utils;

namespace RenlaLio.Networking.Packets.Incoming
{
    public class Text : IncomingPacket<Text>
    {
        public string Name;
        public int ObjectId;
        public int NumStars;
        public byte BubbleTime;
        public string Recipient;
        public string Message;

        public override PacketId PacketId
        {
            get
            {
                return PacketId.Text;
            }
        }

        public override void Reset()
        {
            Name = Recipient = Message = null;
            ObjectId = NumStars = 0;
            BubbleTime = 0;
        }

        public override void Read(ref SpanReader reader)
        {
            Name = reader.ReadUTF();
            ObjectId = reader.ReadInt32();
            NumStars = reader.ReadInt32();
            BubbleTime = reader.ReadByte();
            Recipient = reader.ReadUTF();
            Message = reader.ReadUTF();
        }

        public override void Handle()
        {
            // Envelopes are tried only for server lines, meaning a null or empty Name. A consumed
            // envelope ends handling, so no notification, whisper, bubble or chat line follows.
            if (string.IsNullOrEmpty(Name) && HandleEnvelope())
                return;

            // A server line that no envelope took may also become a notification-centre entry. It
            // still goes on to the chat box below.
            if (string.IsNullOrEmpty(Name) && NotificationCenterStore.TryClassifySystemMessage(Message, out NotificationKind kind, out string title))
                NotificationCenterState.AddNotification(kind, title, Message);

            if (!string.IsNullOrEmpty(Recipient) && !string.IsNullOrEmpty(Name))
            {
                // The other party's name keys the whisper in both directions. If the local player
                // Ann tells Bo, Name is Ann and incoming is false, so the key is Recipient, Bo.
                // When Bo tells Ann, Name is Bo and incoming is true, so the key is again Bo. With
                // no local player the comparison is true and the line counts as incoming.
                bool incoming = Name != Map.LocalPlayer?.Name;
                NotificationCenterState.AddWhisper(incoming ? Name : Recipient, Name, Message, incoming);
            }

            // BubbleTime is only tested for being nonzero here, and its value is not passed on.
            // The bubble also needs the sender object to be in Map.Entities, or else only the chat
            // line appears.
            if (BubbleTime > 0 && Map.Entities.TryGetValue(ObjectId, out var speaker))
                ChatLayer.QueueSpeech(new SpeechData(speaker, Message, Recipient));

            // Every line that reaches this point, whispers and server lines included, is added to
            // the chat box with the current Main.GetTime() stamp.
            ChatBox.AddChatLine.Dispatch(new ChatBoxLineData(Main.GetTime(), Name, NumStars, Recipient, Message));
        }

        /// <summary>
        /// Offers the text to every component that reads envelopes; true when one consumed it.
        /// </summary>
        private bool HandleEnvelope()
        {
            string text = Message;
            // A null name becomes "", so the handlers that take a sender never receive null.
            string sender = Name ?? "";
            // The loot popup forms are tried before all other handlers, the structured form first
            // and the legacy rarity form second. If GameSprite is null, the popup is skipped but
            // true is still returned, so the text is consumed anyway.
            if (LootPopupProtocol.TryParse(text, out LootPopupNotice notice))
            {
                Map.GameSprite?.LegendaryDropPopup.Enqueue(notice);
                return true;
            }

            if (LootPopupProtocol.TryLegacy(text, out string rarity))
            {
                Map.GameSprite?.LegendaryDropPopup.Show(rarity);
                return true;
            }

            // The || chain stops at the first handler that returns true, so the order sets
            // precedence for a text that several handlers would accept. Moving a handler changes
            // which one wins. The cooldown step is false when LocalPlayer is null and uses
            // Main.GameTime, not Map.LastGameTime. When nothing earlier matches,
            // ItemDetailsState.Receive decides the result.
            return ActionSoundFeedback.TryHandleText(text, sender)
                || RoutePlayerRoster.TryHandleText(text, sender)
                || LegionEncounterState.TryHandleText(text)
                || RaidEncounterState.TryHandleText(text)
                || PlayerTeleportStatus.TryHandleText(text)
                || Map.LocalPlayer?.Cooldowns.Receive(text, Main.GameTime.TotalMs) == true
                || GuildState.TryHandleText(text, sender)
                || GuildInvitationPanel.TryHandleText(text)
                || WardrobeState.TryHandleText(text, sender)
                || SkillTreeState.TryHandleText(text)
                || CrateState.TryHandleText(text)
                || WikiDropTracker.TryHandleText(text)
                || AutoDismantleState.TryHandleText(text)
                || PotionStorageState.TryHandleText(text)
                || BattlePassState.TryHandleText(text)
                || ExaltationState.TryHandleText(text)
                || BestiaryState.TryHandleText(text)
                || ItemAlbumState.TryHandleText(text)
                || ForgeState.TryHandleText(text)
                || DailyCalendarState.TryHandleText(text)
                || FortuneWheelState.TryHandleText(text)
                || KeyShopState.TryHandleText(text)
                || AscendencyState.TryHandleText(text)
                || DpsMeterOverlay.TryHandleText(text)
                || MarketState.TryHandleText(text)
                || ItemDetailsState.Receive(text);
        }

        public override string ToString()
        {
            return $"Name: {Name}, Recipient: {Recipient}, Text: {Message}";
        }
    }
}
