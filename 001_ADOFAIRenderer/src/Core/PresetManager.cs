/*
 * Manages render presets stored as one indented JSON file per preset in a Presets folder under the
 * game root's UserData directory. GetPresets first seeds the built-in defaults to disk once,
 * tracked by a global settings flag. It then loads every .json file, rewrites older flat config
 * layouts into nested video, audio and advanced sections before binding, and drops names already
 * seen. SavePreset and DeletePreset map a preset name to a file name by replacing invalid file
 * name characters with underscores, so names differing only in those characters share one file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ADOFAIRenderer.Core.Data;
using ADOFAIRenderer.Data;

namespace ADOFAIRenderer.Core
{
    public static class PresetManager
    {
        /// <summary>
        /// Resolves the presets folder path without creating it; if the loader environment throws
        /// or yields an empty root, the application domain's base directory is used instead.
        /// </summary>
        private static string GetPresetsDirectory()
        {
            string gameRoot = null;
            // The empty catch means any failure reading the loader's root directory simply falls
            // through to the fallback below.
            try
            {
                gameRoot = MelonLoader.Utils.MelonEnvironment.GameRootDirectory;
            }
            catch {}

            if (string.IsNullOrEmpty(gameRoot))
            {
                gameRoot = AppDomain.CurrentDomain.BaseDirectory;
            }

            return Path.Combine(gameRoot, "UserData", "ADOFAIRenderer", "Presets");
        }

        /// <summary>
        /// Built-in presets, written to disk on first initialization and cloned directly when the
        /// folder is missing; the "(Nx)" suffix matches RenderFPS divided by VideoFPS, e.g. 240 /
        /// 60 = 4, and 60 / 60 = 1.
        /// </summary>
        private static readonly List<RenderPreset> DefaultPresets = new List<RenderPreset>
        {
            new RenderPreset
            {
                Name = "FHD 60fps (1x)",
                Config = new RenderConfig
                {
                    RenderWidth = 1920,
                    RenderHeight = 1080,
                    RenderFPS = 60.0,
                    VideoFPS = 60.0,
                    DelayAfterEnd = 15.0,
                    ShowJudgementText = false,
                    VideoConfig = new VideoEncodingConfig
                    {
                        Codec = Codec.H264,
                        RateControlMode = RateControlMode.CBR,
                        Bitrate = 20000,
                        MaxBitrate = 35000,
                        QP = 18,
                        KeyframeInterval = 2.0
                    },
                    AudioConfig = new AudioEncodingConfig
                    {
                        RenderAudio = true,
                        AudioSampleRate = 48000,
                        AudioChannels = 2,
                        AudioBitrate = 256000
                    },
                    AdvancedConfig = new AdvancedConfig
                    {
                        ProcessAudio = true,
                        NonTile = false,
                        FileExtension = "mkv"
                    }
                }
            },
            new RenderPreset
            {
                Name = "FHD 60fps (4x)",
                Config = new RenderConfig
                {
                    RenderWidth = 1920,
                    RenderHeight = 1080,
                    RenderFPS = 240.0,
                    VideoFPS = 60.0,
                    DelayAfterEnd = 15.0,
                    ShowJudgementText = false,
                    VideoConfig = new VideoEncodingConfig
                    {
                        Codec = Codec.H264,
                        RateControlMode = RateControlMode.CBR,
                        Bitrate = 30000,
                        MaxBitrate = 50000,
                        QP = 18,
                        KeyframeInterval = 2.0
                    },
                    AudioConfig = new AudioEncodingConfig
                    {
                        RenderAudio = true,
                        AudioSampleRate = 48000,
                        AudioChannels = 2,
                        AudioBitrate = 256000
                    },
                    AdvancedConfig = new AdvancedConfig
                    {
                        ProcessAudio = true,
                        NonTile = false,
                        FileExtension = "mkv"
                    }
                }
            },
            new RenderPreset
            {
                Name = "QHD 60fps (4x)",
                Config = new RenderConfig
                {
                    RenderWidth = 2560,
                    RenderHeight = 1440,
                    RenderFPS = 240.0,
                    VideoFPS = 60.0,
                    DelayAfterEnd = 15.0,
                    ShowJudgementText = false,
                    VideoConfig = new VideoEncodingConfig
                    {
                        Codec = Codec.H264,
                        RateControlMode = RateControlMode.CBR,
                        Bitrate = 35000,
                        MaxBitrate = 60000,
                        QP = 18,
                        KeyframeInterval = 2.0
                    },
                    AudioConfig = new AudioEncodingConfig
                    {
                        RenderAudio = true,
                        AudioSampleRate = 48000,
                        AudioChannels = 2,
                        AudioBitrate = 256000
                    },
                    AdvancedConfig = new AdvancedConfig
                    {
                        ProcessAudio = true,
                        NonTile = false,
                        FileExtension = "mkv"
                    }
                }
            },
            new RenderPreset
            {
                Name = "4K 60fps (4x)",
                Config = new RenderConfig
                {
                    RenderWidth = 3840,
                    RenderHeight = 2160,
                    RenderFPS = 240.0,
                    VideoFPS = 60.0,
                    DelayAfterEnd = 15.0,
                    ShowJudgementText = false,
                    VideoConfig = new VideoEncodingConfig
                    {
                        Codec = Codec.H264,
                        RateControlMode = RateControlMode.CBR,
                        Bitrate = 60000,
                        MaxBitrate = 100000,
                        QP = 18,
                        KeyframeInterval = 2.0
                    },
                    AudioConfig = new AudioEncodingConfig
                    {
                        RenderAudio = true,
                        AudioSampleRate = 48000,
                        AudioChannels = 2,
                        AudioBitrate = 256000
                    },
                    AdvancedConfig = new AdvancedConfig
                    {
                        ProcessAudio = true,
                        NonTile = false,
                        FileExtension = "mkv"
                    }
                }
            }
        };

        /// <summary>
        /// Replaces each character that is invalid in a file name with '_', e.g. "A/B" becomes
        /// "A_B"; names like "FHD 60fps (1x)" pass through unchanged. A null name throws, because
        /// Replace is then called on null.
        /// </summary>
        internal static string GetSafeFileName(string name)
        {
            return Path.GetInvalidFileNameChars().Aggregate(name, (current, c) => current.Replace(c, '_'));
        }

        /// <summary>
        /// Creates the folder, then, only while the settings flag is unset, writes each default
        /// whose file is missing and sets and saves the flag, so defaults a user deletes later are
        /// not recreated. Existing files with the same name are never overwritten. Any exception is
        /// logged as a warning; if it happens before the flag is set, seeding is retried on the
        /// next call.
        /// </summary>
        public static void EnsureDefaultPresetsCreated()
        {
            try
            {
                string presetsDir = GetPresetsDirectory();
                if (!Directory.Exists(presetsDir))
                {
                    Directory.CreateDirectory(presetsDir);
                }

                if (!GlobalSettings.Current.DefaultPresetsInitialized)
                {
                    // Same format and color converter as SavePreset, so seeded files read back
                    // through the converter in GetPresets.
                    var settings = new JsonSerializerSettings { Formatting = Formatting.Indented };
                    settings.Converters.Add(new ColorJsonConverter());

                    foreach (var preset in DefaultPresets)
                    {
                        string safeName = GetSafeFileName(preset.Name);
                        string filePath = Path.Combine(presetsDir, $"{safeName}.json");
                        if (!File.Exists(filePath))
                        {
                            string json = JsonConvert.SerializeObject(preset, settings);
                            File.WriteAllText(filePath, json);
                        }
                    }

                    GlobalSettings.Current.DefaultPresetsInitialized = true;
                    GlobalSettings.Save();
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Error initializing default presets: " + ex.Message);
            }
        }

        /// <summary>
        /// Throws on a null, empty or whitespace name; I/O errors are not caught here and reach the
        /// caller. An existing file with the same sanitized name is overwritten, while the stored
        /// Name keeps the unsanitized text.
        /// </summary>
        public static void SavePreset(string name, RenderConfig config)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Preset name cannot be empty.");
            }

            string presetsDir = GetPresetsDirectory();
            if (!Directory.Exists(presetsDir))
            {
                Directory.CreateDirectory(presetsDir);
            }

            var preset = new RenderPreset
            {
                Name = name,
                Config = config.Clone()
            };

            var settings = new JsonSerializerSettings { Formatting = Formatting.Indented };
            settings.Converters.Add(new ColorJsonConverter());
            string json = JsonConvert.SerializeObject(preset, settings);

            string safeName = GetSafeFileName(name);
            File.WriteAllText(Path.Combine(presetsDir, $"{safeName}.json"), json);
        }

        /// <summary>
        /// Builds a new list on each call, in the order Directory.GetFiles returns the files.
        /// </summary>
        public static List<RenderPreset> GetPresets()
        {
            EnsureDefaultPresetsCreated();

            List<RenderPreset> presets = new List<RenderPreset>();
            string presetsDir = GetPresetsDirectory();

            // Reached when the folder still does not exist, for example because
            // EnsureDefaultPresetsCreated failed and only logged the error.
            if (!Directory.Exists(presetsDir))
            {
                foreach (var def in DefaultPresets)
                {
                    presets.Add(def.Clone());
                }
                return presets;
            }

            try
            {
                string[] files = Directory.GetFiles(presetsDir, "*.json");
                var serializerSettings = new JsonSerializerSettings
                {
                    Converters = { new ColorJsonConverter() }
                };

                foreach (string file in files)
                {
                    try
                    {
                        string json = File.ReadAllText(file);
                        // Parsed into a JObject first so legacy keys can be rewritten before
                        // binding; a file whose content is the JSON literal null yields null and
                        // is skipped.
                        JObject jsonObj = JsonConvert.DeserializeObject<JObject>(json);
                        if (jsonObj == null) continue;

                        if (jsonObj["Config"] is JObject configObj)
                        {
                            TryChangeKey(configObj, "DelayAfterLevelEnd", "DelayAfterEnd");

                            // EncodingConfig is moved to VideoConfig only when VideoConfig is
                            // absent; otherwise it is discarded and the existing VideoConfig wins.
                            if (configObj["EncodingConfig"] is JObject encodingObj)
                            {
                                if (configObj["VideoConfig"] == null)
                                {
                                    configObj["VideoConfig"] = encodingObj;
                                }
                                configObj.Remove("EncodingConfig");
                            }

                            // A flat Codec moves into VideoConfig, which is created if missing or
                            // null, unless VideoConfig already has its own Codec. A Codec set to
                            // JSON null is left in place. If VideoConfig is not an object, the
                            // cast below throws and the per-file catch skips the file.
                            var codecToken = configObj["Codec"];
                            if (codecToken != null && codecToken.Type != JTokenType.Null)
                            {
                                if (configObj["VideoConfig"] == null || configObj["VideoConfig"].Type == JTokenType.Null)
                                {
                                    configObj["VideoConfig"] = new JObject();
                                }
                                var videoConfigObj = (JObject)configObj["VideoConfig"];
                                if (videoConfigObj["Codec"] == null)
                                {
                                    videoConfigObj["Codec"] = codecToken;
                                }
                                configObj.Remove("Codec");
                            }

                            // Each flat audio key is moved into AudioConfig, with an existing
                            // nested value winning, e.g.
                            // {"RenderAudio":true,"AudioConfig":{"RenderAudio":false}} keeps
                            // false. The flat key is removed even when it is null.
                            string[] audioKeys = { "RenderAudio", "AudioSampleRate", "AudioChannels", "AudioBitrate" };
                            foreach (var key in audioKeys)
                            {
                                var token = configObj[key];
                                if (token != null && token.Type != JTokenType.Null)
                                {
                                    if (configObj["AudioConfig"] == null || configObj["AudioConfig"].Type == JTokenType.Null)
                                    {
                                        configObj["AudioConfig"] = new JObject();
                                    }
                                    var audioConfigObj = (JObject)configObj["AudioConfig"];
                                    if (audioConfigObj[key] == null)
                                    {
                                        audioConfigObj[key] = token;
                                    }
                                }
                                configObj.Remove(key);
                            }
                            // A null AudioConfig that no flat key replaced is removed, so binding
                            // does not assign null to that property.
                            if (configObj["AudioConfig"] != null && configObj["AudioConfig"].Type == JTokenType.Null)
                            {
                                configObj.Remove("AudioConfig");
                            }

                            // Same migration for the advanced keys into AdvancedConfig, with
                            // nested values taking precedence and a leftover null section removed.
                            string[] advKeys = { "RandomSeed", "ProcessAudio", "NonTile" };
                            foreach (var key in advKeys)
                            {
                                var token = configObj[key];
                                if (token != null && token.Type != JTokenType.Null)
                                {
                                    if (configObj["AdvancedConfig"] == null || configObj["AdvancedConfig"].Type == JTokenType.Null)
                                    {
                                        configObj["AdvancedConfig"] = new JObject();
                                    }
                                    var advConfigObj = (JObject)configObj["AdvancedConfig"];
                                    if (advConfigObj[key] == null)
                                    {
                                        advConfigObj[key] = token;
                                    }
                                }
                                configObj.Remove(key);
                            }
                            if (configObj["AdvancedConfig"] != null && configObj["AdvancedConfig"].Type == JTokenType.Null)
                            {
                                configObj.Remove("AdvancedConfig");
                            }
                        }

                        // Binds with the color converter so color values written by SavePreset
                        // read back.
                        RenderPreset preset = jsonObj.ToObject<RenderPreset>(JsonSerializer.Create(serializerSettings));
                        if (preset != null)
                        {
                            // The file name is used only when the stored Name is blank.
                            string nameFromFile = Path.GetFileNameWithoutExtension(file);
                            if (string.IsNullOrWhiteSpace(preset.Name))
                            {
                                preset.Name = nameFromFile;
                            }

                            // Names are compared case-insensitively and the first file read wins;
                            // later duplicates are dropped without a log entry.
                            if (presets.Any(p => string.Equals(p.Name, preset.Name, StringComparison.OrdinalIgnoreCase)))
                            {
                                continue;
                            }

                            presets.Add(preset);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Per-file failures, such as unreadable files, malformed JSON or wrong
                        // token types, are logged, and the loop continues with the next file.
                        MelonLogger.Warning($"Error loading preset file '{Path.GetFileName(file)}': {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached mainly when listing the folder fails; the list then holds only what was
                // collected before the failure.
                MelonLogger.Error("Error retrieving preset list: " + ex.Message);
            }

            return presets;
        }

        /// <summary>
        /// Moves a value from keyBefore to targetKey, overwriting any existing target when the old
        /// value is non-null. The old key is removed in every case, and an absent key changes
        /// nothing.
        /// </summary>
        private static void TryChangeKey(JObject configObj, string keyBefore, string targetKey)
        {
            var token = configObj[keyBefore];
            if (token != null && token.Type != JTokenType.Null)
            {
                configObj[targetKey] = token;
            }
            configObj.Remove(keyBefore);
        }

        /// <summary>
        /// Does nothing for a blank name or a missing folder. It first deletes the file at the
        /// sanitized path; otherwise it scans for a file whose name or stored Name matches
        /// case-insensitively and deletes only the first match.
        /// </summary>
        public static void DeletePreset(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            string presetsDir = GetPresetsDirectory();
            if (!Directory.Exists(presetsDir))
            {
                return;
            }

            string safeName = GetSafeFileName(name);
            string exactPath = Path.Combine(presetsDir, $"{safeName}.json");
            // Errors from File.Delete on this path reach the caller, unlike errors inside the scan
            // below, which are swallowed.
            if (File.Exists(exactPath))
            {
                File.Delete(exactPath);
                return;
            }

            string[] files = Directory.GetFiles(presetsDir, "*.json");
            foreach (string file in files)
            {
                try
                {
                    // Compares the raw name with the file name, which also matches a file whose
                    // name differs only in letter case.
                    if (string.Equals(Path.GetFileNameWithoutExtension(file), name, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(file);
                        break;
                    }

                    string json = File.ReadAllText(file);
                    JObject jsonObj = JsonConvert.DeserializeObject<JObject>(json);
                    // A missing Name gives null and no match; a Name that cannot be cast to string
                    // throws and that file is skipped.
                    string presetName = (string)jsonObj?["Name"];
                    if (string.Equals(presetName, name, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(file);
                        break;
                    }
                }
                catch { }
            }
        }
    }
}
