/*
 * Defines the numeric IDs the game protocol sends on the wire for each packet type, as a 16-bit
 * enum, plus a byte-sized result code for monster-locate replies. Many members are second names
 * for a value already listed, so one received ID can match several names. For such a value,
 * Enum.ToString or Enum.GetName returns one of the names with no fixed choice, and a switch over
 * GamePackets can hold only one case label per value. Casting a received ushort that no member
 * defines still gives a GamePackets value, so Enum.IsDefined is what tells an unknown ID apart.
 */
namespace RenraDex.Core.Network.Packets;

/// <summary>
/// Game protocol packet IDs. Several names share one wire value; the older
/// names survive as compatibility aliases.
/// </summary>
public enum GamePackets : ushort
{
    /// <summary>
    /// Member order does not affect wire values: VoiceData is 1050 even though it comes before
    /// 1001, and no other member uses 1050.
    /// </summary>
    VoiceData            = 1050,
    Register             = 1001,
    Message              = 1004,
    HeroInfo             = 1006,
    Item                 = 1008,
    ItemUsage            = 1009,
    MsgTick              = 1012,
    MsgString            = 1015,
    Weather              = 1016,
    Attack               = 1022,
    Team                 = 1023,
    Craft                = 1028,
    /// <summary>
    /// MsgConnect further down reuses 1052, so a received 1052 matches both names.
    /// </summary>
    MsgLoginClient       = 1052,
    MsgLoginChallengeS   = 1055,
    FloorItem            = 1101,
    SpellUse             = 1105,
    GuildInformation     = 1107,
    MapStatus            = 1110,
    MsgMagicColdTime     = 1153,
    SpellAnimation       = 1159,
    MonsterAttackIndicator = 1160,
    DayCycleInfo         = 1161,
    CivilianAction       = 1162,
    /// <summary>
    /// Queries and responses here are named in pairs on consecutive numbers, such as MonsterLocate
    /// 1163/1164, StreakLeaderboard 1171/1172, Achievements 1173/1174, Quests 1176/1177 and
    /// RecipeCatalog 1179/1180.
    /// </summary>
    MonsterLocateQuery   = 1163,
    MonsterLocateResponse = 1164,
    ChatToken            = 1165,
    MaterialLog          = 1166,
    OfflineRewardsOffer  = 1167,
    OfflineRewardsClaim  = 1168,
    DailyRewardsOffer    = 1169,
    DailyRewardsClaim    = 1170,
    StreakLeaderboardQuery = 1171,
    StreakLeaderboardResponse = 1172,
    AchievementsQuery    = 1173,
    AchievementsResponse = 1174,
    AchievementClaim     = 1175,
    QuestsQuery          = 1176,
    QuestsResponse       = 1177,
    /// <summary>
    /// DailyRewardsQuery sits at 1178, away from DailyRewardsOffer (1169) and DailyRewardsClaim
    /// (1170), so it does not follow the consecutive pairing.
    /// </summary>
    DailyRewardsQuery    = 1178,
    RecipeCatalogQuery   = 1179,
    RecipeCatalogResponse = 1180,
    MonsterLocateByItemQuery = 1181,
    MonsterVoice             = 1182,
    /// <summary>
    /// IDs in the 10000 range still fit the ushort base type, whose maximum is 65535. Movement,
    /// Action and SpawnPlayer also have Msg-prefixed aliases below, but Update does not.
    /// </summary>
    Movement             = 10005,
    Action               = 10010,
    SpawnPlayer          = 10014,
    Update               = 10017,
    NpcReply             = 2031,
    NpcDialog            = 2032,
    MsgNpcMeshList       = 2034,
    Compose              = 2036,
    MsgNpcEditAction     = 2037,
    MsgMapUpload         = 2038,
    ItemLock             = 2048,
    Clan                 = 1312,
    // Trade / interact:
    Trade                = 1056,
    MsgHandShake         = 1057,
    // Player info & position:
    MsgAccount           = 1051,
    /// <summary>
    /// From here on, many members repeat IDs declared above: MsgConnect equals MsgLoginClient
    /// (1052), MsgTalk equals Message (1004), MsgWalk equals Movement (10005), MsgUserInfo equals
    /// SpawnPlayer (10014) and MsgItemInfo equals Item (1008).
    /// </summary>
    MsgConnect           = 1052,
    MsgTalk              = 1004,
    MsgWalk              = 10005,
    /// <summary>
    /// 10010 has three names in this enum: Action, MsgAction2 and MsgData.
    /// </summary>
    MsgAction2           = 10010,
    MsgUserInfo          = 10014,
    MsgItemInfo          = 1008,
    // NPC interaction:
    MsgNpcInfo           = 2030,
    MsgNpcReply          = 2031,
    MsgNpcDialog         = 2032,
    // Map & items:
    MsgMapItem           = 1101,
    // Spells & stats:
    MsgMagicEffect       = 1105,
    /// <summary>
    /// MsgInteract equals Attack (1022) and MsgTeam equals Team (1023), while MsgAllot through
    /// MsgGemEmbed add new IDs.
    /// </summary>
    MsgInteract          = 1022,
    // Group / team:
    MsgTeam              = 1023,
    MsgAllot             = 1024,
    MsgWeaponSkill       = 1025,
    MsgGemEmbed          = 1027,
    MsgFriend            = 1019,
    // Syndicate / guild:
    MsgSyndicate         = 1107,
    MsgSyndicateMember   = 1108,
    // Pets / NPC quests / data:
    MsgTitle             = 1037,
    MsgTaskDialog        = 2033,
    MsgData              = 10010,
    /// <summary>
    /// MsgFloorItem is the third name for 1101, along with FloorItem and MsgMapItem.
    /// </summary>
    MsgFloorItem         = 1101,
    // Papers / warehouse:
    Warehouse            = 1102,
    /// <summary>
    /// Warehouse and MsgPackage both equal 1102, so either name can come back when formatting that
    /// ID.
    /// </summary>
    MsgPackage           = 1102,
    MsgMagicInfo         = 1103,
    MsgDetainItemInfo    = 1034,
    // Tutorial / guide:
    MsgGuide             = 1064,
    MsgGuideInfo         = 1065,
    // Administration / misc:
    MsgPeerage           = 1066,
    MsgQuiz              = 1067,
    MsgSynpro            = 1068,
    MsgWeather           = 1016,
    MsgServerInfo        = 1033,
    // Arena:
    MsgArenicScore           = 2205,
    MsgQualifyingInteractive = 2206,
    MsgQualifyingFightersList= 2207,
    MsgQualifyingRank        = 2208,
    MsgQualifyingSeasonRankList = 2209,
    MsgQualifyingDetailInfo  = 2210,
    MsgArenicWitness         = 2211,
    MsgElitePKGameRankInfo   = 2243,
    MsgPKEliteMatchInfo      = 2244,
    MsgPKStatistic           = 2245,
    MsgTeamPKMatchInfo       = 2246,
    MsgTeamPKRankInfo        = 2247,
    MsgSkillTeamPKMatchInfo  = 2248,
    MsgSkillTeamPKRankInfo   = 2249,
    // Character systems:
    MsgSubPro            = 2320,
    MsgAchievement       = 2321,
    MsgFate              = 2322,
    MsgSuitStatus        = 2323,
    MsgInnerStrength     = 2324,
    MsgOwnKongFuBase     = 2325,
    MsgOwnKongFuImpact   = 2326,
    MsgKongFuInfoExt     = 2327,
    MsgAura              = 2328,
    MsgTeamArenaInteractive   = 2329,
    MsgTeamArenaFightingTeamList = 2330,
    MsgTeamArenaFightingMemberInfo = 2331,
    MsgTeamArenaScore         = 2332,
    MsgTeamArenaHeroData      = 2333,
    MsgCaptureTheFlagInteractive = 2334,
    MsgCaptureTheFlagExit     = 2335,
    MsgFlower            = 2336,
    MsgRank              = 2337,
    MsgFamily            = 2338,
    MsgFamilyOccupy      = 2339,
    MsgNationality       = 2340,
    MsgPigeon            = 2341,
    MsgPigeonQuery       = 2342,
    MsgPenitentiary      = 2343,
    MsgEquipLock         = 2344,
    MsgMailOperation     = 2345,
    MsgMailContent       = 2346,
    MsgMailList          = 2347,
    MsgMailNotify        = 2348,
    MsgTraining          = 2349,
    MsgTrainingInfo      = 2350,
    MsgTrainingVitality  = 2351,
    MsgQuench            = 2352,
    MsgQuenchInfo        = 2353,
    MsgGLRankingList     = 2354,
    MsgSuperFlag         = 2355,
    MsgWarFlag           = 2356,
    MsgMentorPlayer      = 2357,
    MsgRelation          = 2358,
    MsgItemRefineOpt     = 2359,
    MsgItemRefineCheck   = 2360,
    MsgItemRefineRecord  = 2361,
    MsgChangeName        = 2362,
    MsgAuction           = 2363,
    MsgAuctionItem       = 2364,
    MsgAuctionQuery      = 2365,
    MsgCoatStorage       = 2366,
    MsgTitleStorage      = 2367,
    MsgComposeItem       = 2368,
    MsgComposeEssence    = 2369,
    MsgSelfSynMemAwardRank = 2370,
    MsgSynRecruitAdvertising = 2371,
    MsgSynRecruitAdvertisingList = 2372,
    MsgSynRecruitAdvertisingOpt = 2373,
    MsgSynMemberList     = 2374,
    /// <summary>
    /// No member uses 2375, so a received 2375 casts to a value that Enum.IsDefined reports as
    /// undefined.
    /// </summary>
    MsgWeaponSkillInfo   = 2376,
    MsgDutyMinContri     = 2377,
    MsgSynMemberInfo     = 2378,
    MsgSynAttrInfo       = 2379,
    MsgLeaveWord         = 2380,
    MsgSyndicateAttributeInfo = 2381,
    MsgSynBattleInfo     = 2382,
    MsgSynBattleRoundInfo= 2383,
    MsgSynBattleRankInfo = 2384,
    MsgSynBattleUserInfo = 2385,
    MsgSynBattleOpt      = 2386,
    MsgSynBattleStatus   = 2387,
    MsgSynBattleScore    = 2388,
    MsgSynBattleRound    = 2389,
    MsgSynBattleReward   = 2390,
    MsgSynBattleRewardInfo = 2391,
    MsgSynBattleRewardOpt= 2392,
    MsgSynBattleRewardRank = 2393,
    MsgSynBattleRewardRankInfo = 2394,
    MsgSynBattleRewardRankOpt = 2395,
    MsgSynBattleRewardRankList = 2396,
}

/// <summary>
/// Outcome of a MonsterLocateResponse (GamePackets.MonsterLocateResponse = 1164).
/// </summary>
public enum MonsterLocateStatus : byte
{
    /// <summary>Spawned on the map and an eligible target.</summary>
    Present = 0,
    /// <summary>Has spawn entries on this map but none is alive.</summary>
    SpawnsButAbsent = 1,
    /// <summary>Only appears through an event.</summary>
    EventOnly = 2,
    /// <summary>No spawn entries at all for this monster on the requesting map.</summary>
    NotOnMap = 3,
    /// <summary>Unknown id, or not a monster.</summary>
    NotAMonster = 4,
    /// <summary>
    /// Found is a second name for Present (0), so formatting a status of 0 may print either name.
    /// NearbyHint, SameMapOutOfRange and NotVisible take the new codes 5 to 7 after NotAMonster.
    /// </summary>
    Found = Present, NearbyHint = 5, SameMapOutOfRange = 6, NotVisible = 7
}
