/*
 * Gives the result of an update check: up to date, update available, or error.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenraDex.Game.Updates;

namespace RenraDex.Game.Updates;

public enum UpdateStatus
{
    UpToDate,
    UpdateAvailable,
    Error,
}
