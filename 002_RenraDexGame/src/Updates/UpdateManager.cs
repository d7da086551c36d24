/*
 * Names the phases of applying an update and of staging a downloaded one.
 */
using System.IO.Compression;
using Microsoft.Win32;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace RenraDex.Game.Updates;

public enum ApplyPhase { Checking, BackingUp, Installing, Finishing }
public enum StagingPhase { Downloading, Verifying }
