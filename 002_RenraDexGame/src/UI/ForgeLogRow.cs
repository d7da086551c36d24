/*
 * Positional record for one forge log entry: action, item and player identifiers, details, extra
 * data and creation time.
 */
using System;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace RenraDex.Game.UI;

public sealed record ForgeLogRow(
    string ActionId,
    string ActionType,
    string ItemUid,
    string PlayerUid,
    string PlayerName,
    string Details,
    string AdditionalData,
    DateTime CreatedAt);
