/*
 * Prepares a level for rendering when play begins and takes over its background video. After
 * scnGame.Play, depending on the advanced options, it re-enables every floor, hides placeholder
 * decorations, turns off orbit rings and hides all floor and planet renderers. Before UpdateVideo,
 * an active render with an external video file disables the game's video component and drives a
 * VideoBGPlayer instead. Otherwise the game's own player runs.
 */
using System.IO;
using ADOFAIRenderer.Core;
using ADOFAIRenderer.Util;
using HarmonyLib;
using UnityEngine;

namespace ADOFAIRenderer.Patch.Game;

[HarmonyPatch(typeof(scnGame))]
public static class scnGamePatch
{
    /// <summary>
    /// 开始游戏时处理砖块、装饰和星球的显示
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(nameof(scnGame.Play))]
    public static void ProcessFloors()
    {
        if (RenderManager.Instance && RenderManager.Instance.stage >= RenderStage.Initialized &&
            RenderManager.Instance.Configuration.AdvancedConfig.DisableTileCulling)
        {
            // Turns each floor component back on; null entries are skipped.
            foreach (var floor in scrLevelMaker.instance.listFloors)
            {
                if (!floor) continue;
                floor.enabled = true;
            }
        }

        // ProcessDecorations has its own enable check, so it is called on every Play.
        DecorationPatch.ProcessDecorations();

        if (RenderManager.Instance && RenderManager.Instance.stage >= RenderStage.Initialized &&
            RenderManager.Instance.Configuration.AdvancedConfig.HidePlanetOrbit)
        {
            DisablePlanetOrbitRings();
        }

        if (RenderManager.Instance && RenderManager.Instance.stage >= RenderStage.Initialized &&
                 RenderManager.Instance.Configuration.AdvancedConfig.NonTile)
        {
            // For NonTile, every visual part of each floor is disabled: the tile mesh, legacy
            // sprite, icon, outline, glows, multiplanet line, hold mesh and any dummy planets.
            foreach (scrFloor floor in scrLevelMaker.instance.listFloors)
            {
                HideRenderers(
                    floor.floorRenderer.renderer,
                    floor.legacyFloorSpriteRenderer,
                    floor.iconsprite,
                    floor.outlineSprite,
                    floor.topGlow,
                    floor.bottomGlow,
                    floor.multiplanetLine);
                if (floor.holdRenderer)
                {
                    HideRenderer(floor.holdRenderer.m_meshRenderer);
                }

                if (floor.dummyPlanets != null)
                {
                    foreach (PlanetRenderer planet in floor.dummyPlanets)
                    {
                        HidePlanetRenderers(planet);
                    }
                }
            }

            var players = scrPlayerManager.instance.players;
            // Returning here ends the method; the player loop is its last step.
            if (players == null) return;

            foreach (scrPlayer player in players)
            {
                var planetList = player.planetarySystem?.planetList;
                if (planetList != null)
                {
                    foreach (scrPlanet planet in planetList)
                    {
                        HidePlanetRenderers(planet.planetRenderer);
                    }
                }
            }
        }

        // Local helper called only when HidePlanetOrbit is on.
        void DisablePlanetOrbitRings()
        {
            var players = scrPlayerManager.instance?.players;
            if (players == null) return;

            foreach (scrPlayer player in players)
            {
                // allPlanets is used when present, falling back to planetList.
                var planets = player.planetarySystem?.allPlanets ?? player.planetarySystem?.planetList;
                if (planets == null) continue;

                foreach (scrPlanet planet in planets)
                {
                    if (planet && planet.planetRenderer && planet.planetRenderer.ring)
                    {
                        planet.planetRenderer.ring.enabled = false;
                    }
                }
            }
        }
    }

    /// <summary>
    /// 替换内建的视频播放器
    /// </summary>
    /// <remarks>
    /// VideoBGPlayer内部实现可离屏渲染直接分享解码帧
    /// </remarks>
    [HarmonyPrefix]
    [HarmonyPatch(nameof(scnGame.UpdateVideo))]
    public static bool ReplaceVideo(scnGame __instance)
    {
        // Outside a render, any VideoBGPlayer left from an earlier render is removed and the
        // game's video component is re-enabled before the original runs.
        if (!RenderManager.IsActive)
        {
            var videoBGPlayer = __instance.videoBG.gameObject.GetComponent<VideoBGPlayer>();
            if (videoBGPlayer) Object.Destroy(videoBGPlayer);
            __instance.videoBG.enabled = true;
            return true;
        }

        var videoFileName = __instance.levelData.miscSettings.GetString("bgVideo");
        // With no bgVideo setting, the background object is hidden and the original is skipped.
        if (string.IsNullOrEmpty(videoFileName))
        {
            __instance.videoBG.gameObject.SetActive(false);
            return false;
        }

        __instance.videoBG.gameObject.SetActive(true);
        // Internal and bundled levels keep the game's own video player.
        if (ADOBase.isInternalLevel || ADOBase.isBundleLevel)
        {
            __instance.videoBG.enabled = true;
            return true;
        }

        // The video file is resolved relative to the level file's folder; if the file is missing,
        // the original method handles it.
        var videoPath = Path.Combine(Path.GetDirectoryName(ADOBase.levelPath) ?? "", videoFileName);
        if (!File.Exists(videoPath))
        {
            return true;
        }

        // Without a target camera, the object named BGStaticCam is looked up; camera may still be
        // null when it is passed on.
        var camera = __instance.videoBG.targetCamera;
        if (!camera)
        {
            var backgroundCam = GameObject.Find("BGStaticCam");
            if (backgroundCam != null)
            {
                camera = backgroundCam.GetComponent<Camera>();
            }
        }

        // The game's video component is disabled and an existing VideoBGPlayer is reused, so
        // repeated calls keep one player; Init receives the path, target texture, loop flag,
        // camera and object.
        __instance.videoBG.enabled = false;
        if (!__instance.videoBG.gameObject.TryGetComponent<VideoBGPlayer>(out var player))
        {
            player = __instance.videoBG.gameObject.AddComponent<VideoBGPlayer>();
        }

        var loopVideo = __instance.levelData.miscSettings.GetBool("loopVideo");
        player.Init(videoPath, __instance.videoBG.targetTexture, loopVideo, camera, __instance.videoBG.gameObject);
        return false;
    }

    /// <summary>
    /// Hides a planet's mesh sprite and all of its particle, ring, glow and face renderers; planet
    /// itself must not be null.
    /// </summary>
    internal static void HidePlanetRenderers(PlanetRenderer planet)
    {
        if (planet.sprite)
        {
            HideRenderer(planet.sprite.meshRenderer);
        }

        HideRenderers(
            ParticleUtil.GetRenderer(planet.coreParticles),
            ParticleUtil.GetRenderer(planet.tailParticles),
            ParticleUtil.GetRenderer(planet.tailParticlesCoop),
            ParticleUtil.GetRenderer(planet.sparks),
            planet.ring,
            planet.glow,
            planet.faceSprite,
            planet.faceDetails,
            planet.samuraiSprite);
    }

    /// <summary>
    /// Null or destroyed entries are skipped by HideRenderer.
    /// </summary>
    internal static void HideRenderers(params Renderer[] renderers)
    {
        foreach (var renderer in renderers)
        {
            HideRenderer(renderer);
        }
    }

    internal static void HideRenderer(Renderer renderer)
    {
        if (renderer) renderer.enabled = false;
    }
}
