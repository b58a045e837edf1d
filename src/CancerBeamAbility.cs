/*
 * Registers the Cancerous Beam ability and hooks radioactive blasts to a meltdown effect. When a
 * template is set up, the art and sounds are built first, the template's ShootScaleChange gun is
 * swapped for CancerBeamGun, and the cooldown is set. Each radioactive blast spawns a radiation
 * cloud, a starburst of bolts and a burst visual at the blast point.
 */
using System;
using BoplFixedMath;
using MiraVia.Core;
using MiraVia.Shared;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam
{
    internal static class CancerBeamAbility
    {
        public const string AbilityName = "Cancerous Beam";

        public static void Register()
        {
            AbilityRegistry.Add(new CustomAbility
            {
                Name = AbilityName,
                IconFile = "CancerousBeam.png",
                PlaceholderColor = new Color(0.4f, 1f, 0.2f),
                IsTemplate = entry => entry.associatedGameObject.GetComponent<ShootScaleChange>() != null,
                Setup = SetupTemplate,
                Translations = { [Language.Turkish] = "kanserli ışın" }
            });

            // The handler is attached once for each Register call.
            SpaceTrash.OnRadioactiveBlast += (at, owner) =>
            {
                RadZones.Cloud(at, CancerTuning.MeltdownRadius, CancerTuning.MeltdownLife, owner);
                // The starburst starts at a random angle between zero and 2π, so bolt directions
                // differ from blast to blast.
                CancerBolts.Starburst(at, CancerTuning.MeltdownBolts, owner, CancerRandom.Range(Fix.Zero, Fix.PiTimes2));
                RadioactiveLook.Burst((Vector2)at, (float)CancerTuning.MeltdownRadius, RadioactiveLook.Style.Meltdown);
            };
        }

        private static void SetupTemplate(GameObject template, NamedSprite source)
        {
            var oldGun = template.GetComponent<ShootScaleChange>();
            // CancerArt.Warmup builds and caches every sprite now, so the first shot does not have
            // to build them.
            CancerArt.Warmup();
            SickArt.Warmup();
            RadArrowArt.Warmup();
            CancerSounds.Warmup();
            CancerSounds.Warmup2();

            // DestroyImmediate removes the old gun at once, so only CancerBeamGun answers as the
            // template's gun from here on.
            UnityEngine.Object.DestroyImmediate(oldGun);
            template.AddComponent<CancerBeamGun>();

            var ability = template.GetComponent<Ability>();
            // With no Ability component the cooldown is left unchanged and the log prints "?" in
            // its place.
            if (ability != null) ability.Cooldown = CancerTuning.Cooldown;
            Plugin.Log.LogInfo("Cancerous Beam: bekleme suresi "
                + (ability != null ? ((float)ability.Cooldown).ToString("0.##") : "?") + " sn");
        }
    }
}
