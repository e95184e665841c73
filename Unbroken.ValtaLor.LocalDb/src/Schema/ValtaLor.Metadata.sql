-- The ValtaLor metadata database in its plainest form: the tables the LocalDb model maps
-- (see Configurations/ and CompiledModels/) and the emulator definitions the bundled
-- RetroArch, Dolphin and MAME plug-ins read, with the platforms those rows name and their default
-- AutoHotkey scripts (which the LocalDb model doesn't map), and a few rows of MAME's game list.
-- A downloaded metadata file replaces it through LocalDbContextFactory.PromoteStagedDatabase.
BEGIN;

CREATE TABLE "Platforms" (
    "Name" TEXT NOT NULL PRIMARY KEY,
    "Category" TEXT NULL,
    "Cpu" TEXT NULL,
    "Developer" TEXT NULL,
    "Display" TEXT NULL,
    "Emulated" INTEGER NOT NULL DEFAULT 0,
    "Graphics" TEXT NULL,
    "Manufacturer" TEXT NULL,
    "MaxControllers" TEXT NULL,
    "Media" TEXT NULL,
    "Memory" TEXT NULL,
    "Notes" TEXT NULL,
    "ReleaseDate" TEXT NULL,
    "Sound" TEXT NULL,
    "UseMameFiles" INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE "PlatformAlternateNames" (
    "Name" TEXT NOT NULL REFERENCES "Platforms" ("Name") ON DELETE CASCADE,
    "Alternate" TEXT NOT NULL,
    PRIMARY KEY ("Name", "Alternate")
);
CREATE INDEX "IX_PlatformAlternateNames_Alternate" ON "PlatformAlternateNames" ("Alternate");
CREATE INDEX "IX_PlatformAlternateNames_Name" ON "PlatformAlternateNames" ("Name");

CREATE TABLE "Emulators" (
    "Name" TEXT NOT NULL PRIMARY KEY COLLATE NOCASE,
    "ApplicableFileExtensions" TEXT NULL,
    "AutoExtract" INTEGER NOT NULL DEFAULT 0,
    "BinaryFileName" TEXT NULL,
    "CommandLine" TEXT NULL,
    "FileNameOnly" INTEGER NOT NULL DEFAULT 0,
    "HideConsole" INTEGER NOT NULL DEFAULT 0,
    "NoQuotes" INTEGER NOT NULL DEFAULT 0,
    "NoSpace" INTEGER NOT NULL DEFAULT 0,
    "URL" TEXT NULL,
    "AutoHotkeyScript" TEXT NULL,
    "PauseAutoHotkeyScript" TEXT NULL,
    "ResumeAutoHotkeyScript" TEXT NULL,
    "ResetAutoHotkeyScript" TEXT NULL,
    "SaveStateAutoHotkeyScript" TEXT NULL,
    "LoadStateAutoHotkeyScript" TEXT NULL,
    "SwapDiscsAutoHotkeyScript" TEXT NULL,
    "ExitAutoHotkeyScript" TEXT NULL
);

CREATE TABLE "EmulatorPlatforms" (
    "Emulator" TEXT NOT NULL REFERENCES "Emulators" ("Name") ON DELETE CASCADE,
    "Platform" TEXT NOT NULL,
    "ApplicableFileExtensions" TEXT NULL,
    "CommandLine" TEXT NULL,
    "Recommended" INTEGER NOT NULL DEFAULT 0,
    "RequiredBiosFile" TEXT NULL,
    PRIMARY KEY ("Emulator", "Platform")
);

CREATE TABLE "Games" (
    "DatabaseID" INTEGER NOT NULL PRIMARY KEY,
    "CommunityRating" REAL NULL,
    "CommunityRatingCount" INTEGER NOT NULL DEFAULT 0,
    "CompareName" TEXT NOT NULL,
    "Cooperative" INTEGER NOT NULL DEFAULT 0,
    "DOS" INTEGER NULL,
    "Developer" TEXT NULL,
    "ESRB" TEXT NULL,
    "Genres" TEXT NOT NULL DEFAULT '',
    "MaxPlayers" INTEGER NULL,
    "Name" TEXT NOT NULL,
    "Overview" TEXT NULL,
    "Platform" TEXT NOT NULL,
    "Publisher" TEXT NULL,
    "ReleaseDate" TEXT NULL,
    "ReleaseType" TEXT NULL,
    "ReleaseYear" INTEGER NULL,
    "SetupFile" TEXT NULL,
    "SetupMD5" TEXT NULL,
    "SetupParameters" TEXT NULL,
    "StartupFile" TEXT NULL,
    "StartupMD5" TEXT NULL,
    "StartupParameters" TEXT NULL,
    "SteamAppId" INTEGER NULL,
    "VideoURL" TEXT NULL,
    "WikipediaURL" TEXT NULL
);
CREATE INDEX "IX_Games_CompareName" ON "Games" ("CompareName");
CREATE INDEX "IX_Games_SteamAppId" ON "Games" ("SteamAppId");
CREATE INDEX "IX_Games_Platform_CompareName" ON "Games" ("Platform", "CompareName");
CREATE INDEX "IX_Games_Platform_Name" ON "Games" ("Platform", "Name");

CREATE TABLE "GameAlternateTitles" (
    "DatabaseID" INTEGER NOT NULL REFERENCES "Games" ("DatabaseID") ON DELETE CASCADE,
    "AlternateName" TEXT NOT NULL,
    "Region" TEXT NOT NULL DEFAULT '',
    "AltNameCompareValue" TEXT NULL,
    PRIMARY KEY ("DatabaseID", "AlternateName", "Region")
);
CREATE INDEX "IX_GameAlternateTitles_DatabaseID" ON "GameAlternateTitles" ("DatabaseID");
CREATE INDEX "IX_GameAlternateTitles_AltNameCompareValue_DatabaseID" ON "GameAlternateTitles" ("AltNameCompareValue", "DatabaseID");

CREATE TABLE "GameImages" (
    "FileName" TEXT NOT NULL PRIMARY KEY,
    "CRC32" INTEGER NOT NULL DEFAULT 0,
    "DatabaseID" INTEGER NOT NULL,
    "Region" TEXT NULL,
    "Type" TEXT NULL
);
CREATE INDEX "IX_GameImages_DatabaseID_Type" ON "GameImages" ("DatabaseID", "Type");

-- MAME's game list, by ROM file name without extension; CloneOf is the parent's ROM, empty for a parent.
CREATE TABLE "MameFiles" (
    "FileName" TEXT NOT NULL PRIMARY KEY COLLATE NOCASE,
    "Title" TEXT NOT NULL,
    "Version" TEXT NULL,
    "CloneOf" TEXT NOT NULL DEFAULT '' COLLATE NOCASE
);

INSERT INTO "Platforms" ("Name", "Category", "Developer", "Manufacturer", "Emulated", "ReleaseDate", "UseMameFiles") VALUES
    ('Arcade', 'Arcade', NULL, NULL, 1, NULL, 1),
    ('Nintendo Entertainment System', 'Console', 'Nintendo', 'Nintendo', 1, '1983-07-15 00:00:00', 0),
    ('Super Nintendo Entertainment System', 'Console', 'Nintendo', 'Nintendo', 1, '1990-11-21 00:00:00', 0),
    ('Nintendo Game Boy Advance', 'Handheld', 'Nintendo', 'Nintendo', 1, '2001-03-21 00:00:00', 0),
    ('Nintendo GameCube', 'Console', 'Nintendo', 'Nintendo', 1, '2001-09-14 00:00:00', 0),
    ('Nintendo Wii', 'Console', 'Nintendo', 'Nintendo', 1, '2006-11-19 00:00:00', 0),
    ('Sega Genesis', 'Console', 'Sega', 'Sega', 1, '1988-10-29 00:00:00', 0),
    ('Sony Playstation', 'Console', 'Sony', 'Sony', 1, '1994-12-03 00:00:00', 0);

INSERT INTO "PlatformAlternateNames" ("Name", "Alternate") VALUES
    ('Nintendo Entertainment System', 'NES'),
    ('Nintendo Entertainment System', 'Famicom'),
    ('Super Nintendo Entertainment System', 'SNES'),
    ('Super Nintendo Entertainment System', 'Super Famicom'),
    ('Nintendo Game Boy Advance', 'Game Boy Advance'),
    ('Nintendo GameCube', 'GameCube'),
    ('Nintendo Wii', 'Wii'),
    ('Sega Genesis', 'Sega Mega Drive'),
    ('Sony Playstation', 'PlayStation');

INSERT INTO "Emulators" ("Name", "ApplicableFileExtensions", "BinaryFileName", "CommandLine", "URL", "AutoHotkeyScript",
    "PauseAutoHotkeyScript", "ResumeAutoHotkeyScript", "ResetAutoHotkeyScript", "SaveStateAutoHotkeyScript",
    "LoadStateAutoHotkeyScript", "SwapDiscsAutoHotkeyScript", "ExitAutoHotkeyScript") VALUES
    ('RetroArch', 'zip,7z', 'retroarch.exe', NULL, 'https://www.retroarch.com/',
        '$Esc::' || char(10) || '    WinClose, ahk_exe retroarch.exe' || char(10) || 'return',
        'Send p', 'Send p', 'Send h', 'Send {F2}', 'Send {F4}', NULL, 'Send {Esc}' || char(10) || 'Sleep 200' || char(10) || 'Send {Esc}'),
    ('Dolphin', 'iso,gcm,gcz,ciso,rvz,wbfs,wad,dol,elf', 'Dolphin.exe', '-b -e', 'https://dolphin-emu.org/',
        '$Esc::' || char(10) || '    WinClose, ahk_exe Dolphin.exe' || char(10) || 'return',
        'Send {F10}', 'Send {F10}', NULL, 'Send +{F1}', 'Send {F1}', NULL, 'Send {Esc}'),
    ('MAME', 'zip,7z,chd', 'mame.exe', '-skip_gameinfo', 'https://www.mamedev.org/',
        '$Esc::' || char(10) || '    WinClose, ahk_exe mame.exe' || char(10) || 'return',
        'Send p', 'Send p', 'Send {F3}', 'Send +{F7}' || char(10) || 'Sleep 100' || char(10) || 'Send 1',
        'Send {F7}' || char(10) || 'Sleep 100' || char(10) || 'Send 1', NULL, 'Send {Esc}');

INSERT INTO "EmulatorPlatforms" ("Emulator", "Platform", "ApplicableFileExtensions", "CommandLine", "Recommended", "RequiredBiosFile") VALUES
    ('RetroArch', 'Nintendo Entertainment System', 'nes,fds,unf,zip', '-L "cores\mesen_libretro.dll"', 1, NULL),
    ('RetroArch', 'Super Nintendo Entertainment System', 'sfc,smc,zip', '-L "cores\snes9x_libretro.dll"', 1, NULL),
    ('RetroArch', 'Nintendo Game Boy Advance', 'gba,zip', '-L "cores\mgba_libretro.dll"', 1, NULL),
    ('RetroArch', 'Sega Genesis', 'md,gen,smd,bin,zip', '-L "cores\genesis_plus_gx_libretro.dll"', 1, NULL),
    ('RetroArch', 'Sony Playstation', 'cue,chd,pbp,m3u', '-L "cores\mednafen_psx_hw_libretro.dll"', 0, 'scph5501.bin'),
    ('Dolphin', 'Nintendo GameCube', 'iso,gcm,gcz,ciso,rvz', '-b -e', 1, NULL),
    ('Dolphin', 'Nintendo Wii', 'iso,wbfs,rvz,wad', '-b -e', 1, NULL),
    ('MAME', 'Arcade', 'zip,7z,chd', '-skip_gameinfo', 1, NULL),
    ('MAME', 'Nintendo Entertainment System', 'nes,zip', 'nes -cart', 0, NULL),
    ('MAME', 'Sega Genesis', 'md,bin,zip', 'genesis -cart', 0, NULL);

INSERT INTO "MameFiles" ("FileName", "Title", "Version", "CloneOf") VALUES
    ('puckman', 'Puck Man', 'Japan set 1', ''),
    ('pacman', 'Pac-Man', 'Midway', 'puckman'),
    ('dkong', 'Donkey Kong', 'US set 1', ''),
    ('dkongj', 'Donkey Kong', 'Japan', 'dkong'),
    ('galaga', 'Galaga', 'Namco rev. B', ''),
    ('galagamw', 'Galaga', 'Midway set 1', 'galaga'),
    ('sf2', 'Street Fighter II: The World Warrior', 'World 910522', ''),
    ('sf2ua', 'Street Fighter II: The World Warrior', 'USA 910206', 'sf2');

COMMIT;
