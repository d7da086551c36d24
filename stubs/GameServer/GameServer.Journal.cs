// Stand-in for the game server's journal: quests (1176) and achievements (1173, claim 1175) from the
// character's counters, the daily chest (1178, claim 1170) and its streak leaderboard (1171), and
// the offline-rewards offer at login (claim 1168).
using RenraDex.Core.Network.Packets;

namespace RenraDex.Stubs.GameServer;

public sealed partial class GameServer
{
    private static uint Counter(StubCharacter c, string name) => name switch
    {
        "kills" => c.Kills, "pickups" => c.Pickups, "crafts" => c.Crafts, "silver" => c.Money, "level" => c.Level, _ => 0,
    };

    private static int DayNumber => DateOnly.FromDateTime(DateTime.UtcNow).DayNumber;

    /// <summary>The daily streak goes on when the last claim was yesterday or today.</summary>
    private static bool StreakHolds(StubCharacter c) => DayNumber - c.LastDailyClaim <= 1;

    /// <summary>The offline experience multiplier grows with the daily streak, from 1 to 5.</summary>
    private static byte Multiplier(StubCharacter c) => (byte)Math.Clamp(StreakHolds(c) ? c.Streak : 0, 1, 5);

    /// <summary>At map entry: an offer for the time the character was away.</summary>
    private void EnterMapJournal(GameConnection connection, StubCharacter character)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        uint minutes = character.LastSeen == 0 ? 0 : (uint)Math.Min((now - character.LastSeen) / 60, _world.OfflineCapMinutes);
        _store.Update(() =>
        {
            character.OfflineGold += minutes * _world.OfflineGoldPerMinute * Multiplier(character);
            character.OfflineExperience += minutes * _world.OfflineExpPerMinute * Multiplier(character);
            character.LastSeen = 0;
        });
        // Offered on arrival after time away (a login), not again on each change of map.
        if (minutes > 0 && character.OfflineGold + character.OfflineExperience > 0)
            connection.Send(ServerPackets.OfflineOffer(character.OfflineGold, character.OfflineExperience, minutes * 60));
    }

    /// <summary>The journal's requests and claims; false for other packet types.</summary>
    private bool HandleJournalPacket(GameConnection connection, StubCharacter character, GamePackets type, byte[] packet)
    {
        switch (type)
        {
            case GamePackets.QuestsQuery:
                var quests = _world.Quests.Where(q => character.CompletedQuests.Contains(q.Id) || q.LevelMin <= character.Level).ToList();
                var active = quests.FirstOrDefault(q => !character.CompletedQuests.Contains(q.Id));
                connection.Send(ServerPackets.Quests(character, character.MapId, quests.Select(q =>
                    (q, character.CompletedQuests.Contains(q.Id) ? MsgQuests.Section.Completed
                        : q == active ? MsgQuests.Section.Active : MsgQuests.Section.Available, Counter(character, q.Counter)))));
                return true;
            case GamePackets.AchievementsQuery:
                SendAchievements(connection, character);
                return true;
            case GamePackets.AchievementClaim:
                uint id = BitConverter.ToUInt32(packet, 4);
                var goal = _world.Achievements.FirstOrDefault(a => a.Id == id);
                if (goal == null || character.ClaimedAchievements.Contains(id) || Counter(character, goal.Counter) < goal.Target)
                    connection.Send(ServerPackets.Message(MsgMessage.ChatMode.TopLeftSystem, "Nothing to claim there."));
                else
                {
                    _store.Update(() => character.ClaimedAchievements.Add(id));
                    Reward(connection, character, goal.Gold, goal.Experience);
                }
                SendAchievements(connection, character);
                return true;
            case GamePackets.DailyRewardsQuery:
                SendDailyOffer(connection, character);
                return true;
            case GamePackets.DailyRewardsClaim:
                if (character.LastDailyClaim == DayNumber)
                    connection.Send(ServerPackets.Message(MsgMessage.ChatMode.TopLeftSystem, "The daily chest is already open today."));
                else
                {
                    _store.Update(() =>
                    {
                        character.Streak = StreakHolds(character) ? character.Streak + 1 : 1;
                        character.MaxStreak = Math.Max(character.MaxStreak, character.Streak);
                        character.LastDailyClaim = DayNumber;
                    });
                    var day = _world.DailyRewards[(int)Math.Min(character.Streak, _world.DailyRewards.Count) - 1];
                    Reward(connection, character, day.Gold, day.Experience);
                }
                SendDailyOffer(connection, character);
                return true;
            case GamePackets.StreakLeaderboardQuery:
                var ranked = _store.Characters().Where(c => c.Streak > 0 && StreakHolds(c))
                    .OrderByDescending(c => c.Streak).ThenBy(c => c.LastDailyClaim).ToList();
                int rank = ranked.IndexOf(character) + 1;
                connection.Send(ServerPackets.StreakLeaderboard((uint)rank, rank > 0 ? character.Streak : 0, ranked.Take(20)));
                return true;
            case GamePackets.OfflineRewardsClaim:
                uint gold = character.OfflineGold;
                ulong experience = character.OfflineExperience;
                _store.Update(() => (character.OfflineGold, character.OfflineExperience) = (0, 0));
                Reward(connection, character, gold, experience);
                return true;
            default:
                return false;
        }
    }

    private void SendAchievements(GameConnection connection, StubCharacter character) =>
        connection.Send(ServerPackets.Achievements(character, _world.Achievements.Select(a => (a, Counter(character, a.Counter)))));

    private void SendDailyOffer(GameConnection connection, StubCharacter character)
    {
        uint next = StreakHolds(character) ? character.Streak + 1 : 1;
        byte pending = character.LastDailyClaim == DayNumber ? (byte)0 : (byte)Math.Min(next, (uint)_world.DailyRewards.Count);
        connection.Send(ServerPackets.DailyOffer(character, Multiplier(character), pending, _world.DailyRewards));
    }

    /// <summary>Quests whose counter reached its target are done: their reward is paid once.</summary>
    private void CheckQuests(GameConnection connection, StubCharacter character)
    {
        foreach (var quest in _world.Quests.Where(q => !character.CompletedQuests.Contains(q.Id) && Counter(character, q.Counter) >= q.Target))
        {
            _store.Update(() => character.CompletedQuests.Add(quest.Id));
            connection.Send(ServerPackets.Message(MsgMessage.ChatMode.TopLeftSystem, $"Quest complete: {quest.Name}."));
            Reward(connection, character, quest.Gold, quest.Experience);
        }
    }

    private void Reward(GameConnection connection, StubCharacter character, uint gold, ulong experience)
    {
        _store.Update(() =>
        {
            character.Money += gold;
            character.Experience += experience;
        });
        connection.Send(ServerPackets.Update(character.Uid,
            (MsgUpdate.DataType.Money, character.Money), (MsgUpdate.DataType.Experience, character.Experience)));
    }
}
