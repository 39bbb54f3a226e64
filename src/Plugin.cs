namespace HostVeteranSurvivor {
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;

/// <summary>
/// Requires REPOLib and the host role selector. The plugin will not load beside the two plugins
/// whose config files ImportLegacySettings reads.
/// </summary>
[BepInPlugin(PluginId, "Host Veteran Survivor", "1.7.2")]
[BepInDependency("REPOLib", "4.2.0")]
[BepInDependency("local.dramerex.hostroleselector", "1.0.0")]
[BepInIncompatibility("local.dramerex.hostunarmedshotgun")]
[BepInIncompatibility("local.dramerex.hostsurvivalbenefits")]
public sealed class Plugin : BaseUnityPlugin {
	/// <summary>
	/// HUD objects. ammoHud is a child of ammoCanvas, and DestroyAmmoHud destroys and nulls the HUD
	/// references and clears both bar lists together.
	/// </summary>
	private GameObject ammoHud;
	private Canvas ammoCanvas;
	private Component ammoNumber;
	/// <summary>
	/// Unscaled-time throttles: HUD rebuilds are tried at most once per second, and HUD failure
	/// warnings are logged at most once per 30 seconds.
	/// </summary>
	private float nextHudAttempt;
	private float nextHudWarning;
	/// <summary>
	/// Cached by FindDeathGrenade: the first catalog item whose prefab carries the explosive
	/// grenade components.
	/// </summary>
	private Item deathGrenadeItem;
	/// <summary>
	/// Networked grenade spawned only in multiplayer so that guests can replay the host's death
	/// explosion through RPCs.
	/// </summary>
	private GameObject deathGrenadeProxy;
	/// <summary>
	/// Stage and room identities for which the carrier was spawned; a mismatch makes
	/// UpdateDeathExplosionProxy replace the carrier.
	/// </summary>
	private object deathGrenadeStage;
	private object deathGrenadeRoom;
	/// <summary>
	/// Last roster string seen; when it changes, the 0.75 second ready delay restarts so newly
	/// joined peers also have the carrier before it is used.
	/// </summary>
	private string deathGrenadeRoster;
	private float deathGrenadeReadyAt;
	private float deathGrenadeRetryAt;
	/// <summary>
	/// A death explosion waiting to be replayed on guests, with its owner, position, stage, room
	/// and a 5 second unscaled deadline.
	/// </summary>
	private bool deathExplosionPending;
	private PlayerAvatar deathExplosionPlayer;
	private Vector3 deathExplosionPosition;
	private float deathExplosionDeadline;
	private object deathExplosionStage;
	private object deathExplosionRoom;
	/// <summary>
	/// EmergencyDodge settings, bound in BindDodgeSettings.
	/// </summary>
	private ConfigEntry<bool> dodgeEnabled;
	private ConfigEntry<float> dodgeInvincibilitySeconds;
	private ConfigEntry<float> dodgeDistanceMultiplier;
	private ConfigEntry<KeyboardShortcut> dodgeKey;
	/// <summary>
	/// Private PlayerHealth and PlayerController fields resolved and type-checked by
	/// InitializeDodge through NeedField.
	/// </summary>
	private FieldInfo dodgeHealth;
	private FieldInfo dodgeInvincible;
	private FieldInfo dodgeGodMode;
	private FieldInfo dodgeKinematic;
	private FieldInfo dodgeMoveForce;
	private FieldInfo dodgeCanSlide;
	private FieldInfo dodgeSlideTimer;
	private FieldInfo dodgeSlideDirection;
	private FieldInfo dodgeSlideCurrent;
	private FieldInfo dodgeCrouchActive;
	private FieldInfo dodgeCrouchInactive;
	private FieldInfo dodgeSprinted;
	private FieldInfo dodgeRecharge;
	/// <summary>
	/// Serves as the BepInEx plugin id, the Harmony id used for patching and unpatching, and the
	/// key under which the role is registered.
	/// </summary>
	public const string PluginId = "local.dramerex.hostveteransurvivor";
	/// <summary>
	/// Spawn scale of the temporary gun and the smoke carrier. MoveEmitter multiplies the
	/// template's muzzle offset by it to match the shrunken gun.
	/// </summary>
	internal const float ProxyScale = 0.0001f;
	/// <summary>
	/// After ShootRPC, the fired gun is kept this long (as temporaryGunDestroyAt) before it is
	/// destroyed, through fadingGuns if the shot ends first.
	/// </summary>
	internal const float MuzzleEffectSeconds = 2.5f;
	/// <summary>
	/// Static handle to the loaded instance. It is set in InitializePlugin only after patching
	/// succeeds, and cleared in OnDestroy only if it still points here.
	/// </summary>
	internal static Plugin Current;
	private ConfigEntry<bool> modEnabled;
	private ConfigEntry<int> selfDamagePerShot;
	private ConfigEntry<float> cooldownOverride;
	private ConfigEntry<float> warmupSeconds;
	private ConfigEntry<float> poseSeconds;
	private ConfigEntry<float> handForwardOffset;
	private ConfigEntry<float> poseLeadSeconds;
	private ConfigEntry<float> iconWarmupSeconds;
	/// <summary>
	/// Full-size shotgun spawned off-map during the icon warmup; CanFire refuses to shoot while it
	/// is missing.
	/// </summary>
	private GameObject iconPrimer;
	private float nextIconNotice;
	/// <summary>
	/// Optional exact prefab name. When it is blank, FindShotgun searches the catalog by the
	/// substring "shotgun".
	/// </summary>
	private ConfigEntry<string> shotgunPrefabName;
	/// <summary>
	/// Catalog item and prefab ItemGun found by FindShotgun. The template supplies cooldown, range
	/// and muzzle geometry, and is never spawned itself.
	/// </summary>
	private Item shotgunItem;
	private ItemGun shotgunTemplate;
	/// <summary>
	/// Reflected game fields resolved in InitializePlugin; a wrong name or type there disables the
	/// plugin.
	/// </summary>
	private FieldInfo avatarDisabled;
	private FieldInfo avatarTumbling;
	private FieldInfo avatarDead;
	private FieldInfo avatarSpawned;
	private FieldInfo menuState;
	private FieldInfo chatActive;
	private FieldInfo mapActive;
	private FieldInfo grabCamera;
	private FieldInfo inputDisabled;
	private FieldInfo lastGrabber;
	private FieldInfo gunPhys;
	private FieldInfo disabledPosition;
	/// <summary>
	/// Caps the "interaction has priority" info log at 10 lines per plugin lifetime.
	/// </summary>
	private int interactionBlockedLogCount;
	private NativeNetwork network;
	private Harmony harmony;
	/// <summary>
	/// Time.time before which LateUpdate starts no new shot. It is set when a shot starts, or
	/// pushed 2 seconds ahead after a failure.
	/// </summary>
	private float nextShotAt;
	private float nextCatalogAttempt;
	/// <summary>
	/// True from the moment LateUpdate starts GuardedShot until its finally block, or until a dodge
	/// or icon refresh cancels the shot.
	/// </summary>
	private bool busy;
	/// <summary>
	/// Set once GrabLinkRPC was sent, so CleanupShot knows to send the matching release RPCs and
	/// TryObserverAim knows a remote pose is live.
	/// </summary>
	private bool remotePoseSent;
	/// <summary>
	/// Per-shot state owned by ShotSequence. CleanupShot clears it, and IgnoreCollider, MoveEmitter
	/// and OwnsEmitter read it.
	/// </summary>
	private GameObject temporaryGun;
	private float temporaryGunDestroyAt;
	private PhysGrabber posingGrabber;
	private PlayerAvatar shotShooter;
	private PlayerAvatarRightArm posingArm;
	private float nextPlacementWarning;
	/// <summary>
	/// Identity of the avatar, controller and tumble that currently hold raised upgrade levels,
	/// plus the Steam ID used to look up purchased levels when restoring.
	/// </summary>
	private PlayerAvatar bonusPlayer;
	private PlayerController bonusController;
	private PlayerTumble bonusTumble;
	private string bonusSteamId;
	/// <summary>
	/// Set after any failure in UpdateTumbleBonuses; it turns the bonuses and the smoke that
	/// depends on them off for the rest of the plugin's life.
	/// </summary>
	private bool bonusFailed;
	/// <summary>
	/// Visuals whose powerup effect is suppressed while a launch-visual scope is open.
	/// </summary>
	private PlayerAvatarVisuals suppressedLaunchVisual;
	/// <summary>
	/// Hidden networked carrier used to show break smoke to guests, with its per-stage, per-room
	/// and per-roster readiness state.
	/// </summary>
	private GameObject tumbleSmokeProxy;
	private PhysGrabObjectImpactDetector tumbleSmokeDetector;
	private PhysGrabObject tumbleSmokePhys;
	private object tumbleSmokeStage;
	private object tumbleSmokeRoom;
	private float tumbleSmokeReadyAt;
	private float tumbleSmokeRetryAt;
	private string tumbleSmokeRoster;
	/// <summary>
	/// True once DollarValueSetRPC(0) was sent for the current carrier and roster;
	/// GetReadySmokeCarrier requires it.
	/// </summary>
	private bool tumbleSmokeValueInitialized;
	/// <summary>
	/// smokeDiagnosticAt throttles smoke warnings to one per 10 seconds; the two flags log their
	/// info lines once.
	/// </summary>
	private float smokeDiagnosticAt;
	private bool smokeHookLogged;
	private bool smokeSentLogged;
	private GameObject localSmokePrefab;
	/// <summary>
	/// Player being followed by the smoke trail, the stage it started on, and the last position
	/// where a cluster was emitted.
	/// </summary>
	private PlayerAvatar smokeTrailPlayer;
	private object smokeTrailStage;
	private Vector3 smokeTrailPosition;
	private ConfigEntry<int> reloadValueCost;
	/// <summary>
	/// reloadFailed stops valuable reloading for the plugin's life after any exception;
	/// reloadEffectFailed turns off only the break visuals.
	/// </summary>
	private bool reloadFailed;
	private bool reloadEffectFailed;
	/// <summary>
	/// Session and stage for which reloadRules holds state; a change resets it.
	/// </summary>
	private object reloadSession;
	private object reloadStage;

	/// <summary>
	/// Rules objects shared across features. The plugin feeds them session and stage identities,
	/// time and input, and reads Remaining, Active, phases and gate results back.
	/// </summary>
	private readonly AmmoRules ammo = new AmmoRules();
	private readonly DodgeEnergyRules dodgeEnergy = new DodgeEnergyRules();
	private readonly List<GameObject> dodgeEnergyBars = new List<GameObject>();
	private readonly List<GameObject> ammoBars = new List<GameObject>();
	private readonly ControlDodgeWindow controlDodge = new ControlDodgeWindow();
	private readonly DeathExplosionRules deathExplosionUses = new DeathExplosionRules();
	/// <summary>
	/// Frame of the last dodge, so that several damage callbacks in one frame start at most one
	/// dodge.
	/// </summary>
	private int lastDodgeFrame = -1;
	private readonly IconWarmupGate iconGate = new IconWarmupGate();
	private readonly InteractionFireGate interactionGate = new InteractionFireGate();
	private readonly List<FadingGun> fadingGuns = new List<FadingGun>();
	private readonly SmokeTrailRules smokeTrail = new SmokeTrailRules();
	private readonly ReloadRules reloadRules = new ReloadRules();

	/// <summary>
	/// Resolved by HarmonyLib when the class loads, without NeedField's type check; the methods
	/// that use them run inside try blocks that switch the feature off on failure.
	/// </summary>
	private static readonly FieldInfo bonusAvatarTumble = AccessTools.Field(typeof(PlayerAvatar), "tumble");
	private static readonly FieldInfo bonusLaunch = AccessTools.Field(typeof(PlayerTumble), "tumbleLaunch");
	private static readonly FieldInfo bonusJump = AccessTools.Field(typeof(PlayerController), "JumpExtra");
	private static readonly FieldInfo bonusJumpRemaining = AccessTools.Field(typeof(PlayerController), "JumpExtraCurrent");
	private static readonly FieldInfo bonusTumbleReady = AccessTools.Field(typeof(PlayerTumble), "setup");
	private static readonly FieldInfo reloadHeld = AccessTools.Field(typeof(PhysGrabber), "grabbedPhysGrabObject");
	private static readonly FieldInfo reloadValuable = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "valuableObject");
	private static readonly FieldInfo reloadValue = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
	private static readonly FieldInfo reloadReady = AccessTools.Field(typeof(ValuableObject), "dollarValueSet");
	/// <summary>
	/// HealLogic is called with a negative amount to debit a valuable's dollar value when a round
	/// is reloaded.
	/// </summary>
	private static readonly MethodInfo reloadLogic = AccessTools.Method(typeof(PhysGrabObjectImpactDetector), "HealLogic", new Type[] { typeof(float), typeof(Vector3) });
	private static readonly FieldInfo reloadBreakLevel = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "breakLevelLight");
	private static readonly FieldInfo reloadToggleList = AccessTools.Field(typeof(PlayerExpression), "inputToggleList");
	private static readonly FieldInfo reloadTogglePending = AccessTools.Field(typeof(PlayerExpression), "inputToggleListNew");

	/// <summary>
	/// Brings the ammo and dodge-energy counters in line with the current session. Outside host
	/// gameplay both counters reset and the HUD is destroyed. While a level is still generating
	/// only the HUD is hidden. Otherwise each rules object observes a session identity (the network
	/// room in multiplayer, RunManager in solo) and the stage, which is passed as null when the run
	/// is not on a level.
	/// </summary>
	private void UpdateAmmoContext() {
		if (!GameManager.instance || !RunManager.instance || SemiFunc.MenuLevel() || !SemiFunc.IsMasterClientOrSingleplayer()) {
			ammo.Reset();
			dodgeEnergy.Reset();
			DestroyAmmoHud();
			return;
		}
		if (LevelGenerator.Instance is null || !LevelGenerator.Instance.Generated) {
			HideAmmoHud();
			return;
		}
		// network may still be null if InitializePlugin failed, hence the null-conditional access.
		object session = SemiFunc.IsMultiplayer() ? network?.Room : RunManager.instance;
		ammo.Observe(session, SemiFunc.RunIsLevel() ? LevelGenerator.Instance : null);
		dodgeEnergy.Observe(session, SemiFunc.RunIsLevel() ? LevelGenerator.Instance : null);
	}

	/// <summary>
	/// Keeps the built HUD for reuse; only DestroyAmmoHud frees it.
	/// </summary>
	private void HideAmmoHud() {
		if (ammoHud) {
			ammoHud.SetActive(false);
		}
	}

	/// <summary>
	/// Destroying the canvas also destroys ammoHud as its child, so the HUD is destroyed on its own
	/// only when the canvas is already gone. The bar lists are cleared so that the loops in
	/// UpdateAmmoHud never touch destroyed objects.
	/// </summary>
	private void DestroyAmmoHud() {
		if (ammoCanvas) {
			Destroy(ammoCanvas.gameObject);
		} else if (ammoHud) {
			Destroy(ammoHud);
		}
		ammoHud = null;
		ammoCanvas = null;
		ammoNumber = null;
		ammoBars.Clear();
		dodgeEnergyBars.Clear();
	}

	/// <summary>
	/// Shows the HUD only for a live, spawned host avatar in a generated level with the role
	/// enabled, and hidden under the same menu state 0 that CanFire treats as blocking. It builds
	/// the HUD lazily, scales it to the canvas width, and lights one bar per remaining round and
	/// dodge charge.
	/// </summary>
	private void UpdateAmmoHud() {
		try {
			PlayerAvatar player = PlayerAvatar.instance;
			bool visible = isActiveAndEnabled && RoleEnabled && GameManager.instance && RunManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && !SemiFunc.MenuLevel()
				&& !(LevelGenerator.Instance is null) && LevelGenerator.Instance.Generated && player
				&& !(bool)avatarDead.GetValue(player) && !(bool)avatarDisabled.GetValue(player) && (bool)avatarSpawned.GetValue(player)
				&& (!MenuManager.instance || (int)menuState.GetValue(MenuManager.instance) != 0);
			if (!visible) {
				HideAmmoHud();
				return;
			}
			// When the HUD is missing, a rebuild is attempted at most once per unscaled second.
			if (!ammoHud) {
				if (Time.unscaledTime < nextHudAttempt) {
					return;
				}
				nextHudAttempt = Time.unscaledTime + 1f;
				if (!BuildAmmoHud()) {
					return;
				}
			}
			ammoHud.SetActive(true);
			RectTransform canvasRect = ammoCanvas.transform as RectTransform;
			// Layout is authored for a 1920-pixel-wide canvas. At 1920 the scale is 1, so the HUD
			// is 0.7 size and sits 110 by 28 pixels from the corner; at 3840 the scale is 2,
			// giving 1.4 size and a 220 by 56 offset.
			float scale = canvasRect && canvasRect.rect.width > 0f ? canvasRect.rect.width / 1920f : 1f;
			RectTransform hudRect = (RectTransform)ammoHud.transform;
			hudRect.localScale = Vector3.one * (scale * 0.7f);
			hudRect.anchoredPosition = new Vector2(-110f * scale, 28f * scale);
			// Bar i is lit while i is below Remaining. With Remaining 3, bars 0, 1 and 2 show and
			// the rest are hidden.
			for (int round = 0; round < ammoBars.Count; round++) {
				ammoBars[round].SetActive(round < ammo.Remaining);
			}
			for (int charge = 0; charge < dodgeEnergyBars.Count; charge++) {
				dodgeEnergyBars[charge].SetActive(charge < dodgeEnergy.Remaining);
			}
			if (ammoNumber) {
				// The maximum is the ammo capacity, which matches the round bars built below.
				SetHudProperty(ammoNumber, "text", ammo.Remaining + " / " + AmmoRules.Capacity);
			}
		} catch (Exception ex) {
			DestroyAmmoHud();
			if (Time.unscaledTime >= nextHudWarning) {
				nextHudWarning = Time.unscaledTime + 30f;
				Logger.LogWarning("Ammo HUD unavailable: " + ex.GetBaseException().Message);
			}
		}
	}

	/// <summary>
	/// Uses reflection so that the UI and TextMeshPro types, found by name at runtime, can be set
	/// without compile-time references. A property that is missing or not public is skipped
	/// silently.
	/// </summary>
	private static void SetHudProperty(Component target, string name, object value) {
		target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public)?.SetValue(target, value);
	}

	/// <summary>
	/// Creates a screen-space overlay canvas with a bottom-right anchored HUD: a 210×62 ammo box
	/// with one bar per round, a smaller dodge box to its left with one bar per charge, and an
	/// optional count label above. Type.GetType with throwOnError makes a missing UI assembly throw
	/// into UpdateAmmoHud's catch. It returns true or throws.
	/// </summary>
	private bool BuildAmmoHud() {
		Type rawImageType = Type.GetType("UnityEngine.UI.RawImage, UnityEngine.UI", true);
		// A scene load destroys the old canvas; its bars are dropped before the new ones are listed.
		DestroyAmmoHud();
		GameObject canvasObject = new GameObject("HostVeteranSurvivor Ammo Canvas", typeof(RectTransform), typeof(Canvas));
		ammoCanvas = canvasObject.GetComponent<Canvas>();
		ammoCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
		ammoCanvas.sortingOrder = 100;
		ammoHud = new GameObject("HostVeteranSurvivor Ammo", typeof(RectTransform));
		ammoHud.SetActive(false);
		RectTransform hudRect = (RectTransform)ammoHud.transform;
		hudRect.SetParent(canvasObject.transform, false);
		hudRect.anchorMin = hudRect.anchorMax = new Vector2(1f, 0f);
		hudRect.pivot = new Vector2(1f, 0f);
		hudRect.sizeDelta = new Vector2(210f, 198f);
		// One grey is shared by the ammo borders, bars and label.
		Color ammoColor = new Color(0.5019608f, 0.5019608f, 0.5019608f, 1f);
		CreateAmmoGraphic(rawImageType, "Background", Vector2.zero, new Vector2(210f, 62f), new Color(0.06f, 0.06f, 0.06f, 0.9f));
		CreateAmmoGraphic(rawImageType, "Bottom border", Vector2.zero, new Vector2(210f, 4f), ammoColor);
		CreateAmmoGraphic(rawImageType, "Top border", new Vector2(0f, 58f), new Vector2(210f, 4f), ammoColor);
		CreateAmmoGraphic(rawImageType, "Left border", new Vector2(0f, 4f), new Vector2(4f, 54f), ammoColor);
		CreateAmmoGraphic(rawImageType, "Right border", new Vector2(206f, 4f), new Vector2(4f, 54f), ammoColor);
		for (int round = 0; round < AmmoRules.Capacity; round++) {
			// Rounds step 22.875 units from x=14 with 20.575-unit widths: round 1 sits at 14,
			// round 2 at 36.875, leaving a gap of 2.3 between bars.
			ammoBars.Add(CreateAmmoGraphic(rawImageType, "Round " + (round + 1), new Vector2(14f + round * 22.875f, 15f), new Vector2(20.575f, 32f), ammoColor));
		}
		Color dodgeColor = new Color(0.78431374f, 0.3647059f, 0.3529412f, 1f);
		// Negative x places the dodge panel outside the HUD rect, left of the ammo box: it spans x
		// -123 to -18, and its charges step 11.4375 from x=-116.
		CreateAmmoGraphic(rawImageType, "Dodge background", new Vector2(-123f, 0f), new Vector2(105f, 31f), new Color(0.06f, 0.06f, 0.06f, 0.9f));
		CreateAmmoGraphic(rawImageType, "Dodge bottom border", new Vector2(-123f, 0f), new Vector2(105f, 2f), dodgeColor);
		CreateAmmoGraphic(rawImageType, "Dodge top border", new Vector2(-123f, 29f), new Vector2(105f, 2f), dodgeColor);
		CreateAmmoGraphic(rawImageType, "Dodge left border", new Vector2(-123f, 2f), new Vector2(2f, 27f), dodgeColor);
		CreateAmmoGraphic(rawImageType, "Dodge right border", new Vector2(-20f, 2f), new Vector2(2f, 27f), dodgeColor);
		for (int charge = 0; charge < DodgeEnergyRules.Capacity; charge++) {
			dodgeEnergyBars.Add(CreateAmmoGraphic(rawImageType, "Dodge charge " + (charge + 1), new Vector2(-116f + charge * 11.4375f, 7.5f), new Vector2(10.2875f, 16f), dodgeColor));
		}
		// The label is created only when some TextMeshProUGUI already exists in the scene, because
		// its font is borrowed from the first one found; otherwise the HUD shows bars only.
		Type textType = Type.GetType("TMPro.TextMeshProUGUI, Unity.TextMeshPro", false);
		if (textType != null) {
			UnityEngine.Object[] existingTexts = FindObjectsOfType(textType);
			if (existingTexts.Length != 0) {
				GameObject countObject = new GameObject("Ammo count", typeof(RectTransform));
				RectTransform countRect = (RectTransform)countObject.transform;
				countRect.SetParent(hudRect, false);
				countRect.anchorMin = countRect.anchorMax = countRect.pivot = Vector2.zero;
				countRect.anchoredPosition = new Vector2(0f, 64f);
				countRect.sizeDelta = new Vector2(210f, 30f);
				ammoNumber = countObject.AddComponent(textType);
				SetHudProperty(ammoNumber, "font", textType.GetProperty("font").GetValue(existingTexts[0]));
				SetHudProperty(ammoNumber, "fontSize", 24f);
				SetHudProperty(ammoNumber, "color", ammoColor);
				SetHudProperty(ammoNumber, "raycastTarget", false);
				PropertyInfo alignment = textType.GetProperty("alignment");
				// The alignment enum is parsed by member name because its type is only known
				// through reflection.
				alignment.SetValue(ammoNumber, Enum.Parse(alignment.PropertyType, "Right"));
			}
		}
		// Places the HUD after any other children of the new canvas so that it draws on top.
		hudRect.SetAsLastSibling();
		return true;
	}

	/// <summary>
	/// Adds one flat rectangle to ammoHud, so ammoHud must already exist. Position and size are in
	/// HUD-local units from the bottom-left corner, the white texture is tinted by color, and
	/// raycasting is off so the graphic never catches clicks.
	/// </summary>
	private GameObject CreateAmmoGraphic(Type rawType, string name, Vector2 position, Vector2 size, Color color) {
		GameObject graphic = new GameObject(name, typeof(RectTransform));
		RectTransform rect = (RectTransform)graphic.transform;
		rect.SetParent(ammoHud.transform, false);
		rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero;
		rect.localScale = Vector3.one;
		rect.localRotation = Quaternion.identity;
		rect.anchoredPosition3D = new Vector3(position.x, position.y, 0f);
		rect.sizeDelta = size;
		Component image = graphic.AddComponent(rawType);
		SetHudProperty(image, "texture", Texture2D.whiteTexture);
		SetHudProperty(image, "uvRect", new Rect(0f, 0f, 1f, 1f));
		SetHudProperty(image, "material", null);
		SetHudProperty(image, "color", color);
		SetHudProperty(image, "raycastTarget", false);
		return graphic;
	}

	/// <summary>
	/// Copies settings once from the plugin's own file as it was read before binding, and from the
	/// two older plugins' cfg files. LegacySettings.SelectImports chooses the values, and only keys
	/// matching an entry already bound as "Section/Key" are applied. The marker entry makes later
	/// starts skip the import, and the old files are only read.
	/// </summary>
	private void ImportLegacySettings(IReadOnlyDictionary<string, string> previous) {
		ConfigEntry<bool> imported = Config.Bind("Migration", "LegacySettingsImported", false, "Internal one-time import marker. Keep true to preserve your integrated settings.");
		if (imported.Value) {
			return;
		}
		Dictionary<string, string> shotgunSettings = LegacySettings.ReadFile(System.IO.Path.Combine(Paths.ConfigPath, "local.dramerex.hostunarmedshotgun.cfg"));
		Dictionary<string, string> survivalSettings = LegacySettings.ReadFile(System.IO.Path.Combine(Paths.ConfigPath, "local.dramerex.hostsurvivalbenefits.cfg"));
		Dictionary<string, string> imports = LegacySettings.SelectImports(previous, shotgunSettings, survivalSettings, false);
		foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> entry in Config) {
			if (imports.TryGetValue(entry.Key.Section + "/" + entry.Key.Key, out string value)) {
				entry.Value.SetSerializedValue(value);
			}
		}
		imported.Value = true;
		Logger.LogInfo("Imported " + imports.Count + " legacy settings. Old cfg files were read only; future edits belong in local.dramerex.hostveteransurvivor.cfg.");
	}

	private void ProtectControlDodge(PlayerAvatar player, float slideSeconds, float invincibleSeconds) {
		controlDodge.Begin(player, LevelGenerator.Instance, Time.time, slideSeconds, invincibleSeconds);
	}

	private void ClearControlDodge() {
		controlDodge.Clear();
	}

	/// <summary>
	/// Attack hook for the local host avatar. Returns true when an earlier dodge's protection
	/// window still covers the target, so no second dodge is spent; otherwise it tries a new dodge.
	/// Any failed precondition, including zero health, tumbling or the role menu blocking input,
	/// lets the attack through.
	/// </summary>
	internal bool TryAvoidControlAttack(PlayerAvatar target) {
		if (!target || target != PlayerAvatar.instance || !isActiveAndEnabled || !RoleEnabled || HostRoleSeries.RoleMenu.InputBlocked || !dodgeEnabled.Value || !GameManager.instance || !SemiFunc.IsMasterClientOrSingleplayer()
			|| !target.playerHealth || (int)dodgeHealth.GetValue(target.playerHealth) <= 0 || (bool)avatarDisabled.GetValue(target) || (bool)avatarDead.GetValue(target) || (bool)avatarTumbling.GetValue(target)) {
			return false;
		}
		if (controlDodge.Active(target, LevelGenerator.Instance, Time.time)) {
			return true;
		}
		return TryEmergencyDodge(target.playerHealth);
	}

	/// <summary>
	/// Shared gate for the local and guest halves of the death explosion.
	/// </summary>
	private bool DeathExplosionEnabled() {
		return isActiveAndEnabled && RoleEnabled && GameManager.instance && RunManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && !SemiFunc.MenuLevel();
	}

	/// <summary>
	/// Cached after the first success. Throws when no catalog item has all three grenade
	/// components; its callers catch and log this.
	/// </summary>
	private Item FindDeathGrenade() {
		if (deathGrenadeItem) {
			return deathGrenadeItem;
		}
		deathGrenadeItem = REPOLib.Modules.Items.AllItems.FirstOrDefault(item => item && item.prefab != null && item.prefab.IsValid() && item.prefab.Prefab
			&& item.prefab.Prefab.GetComponent<ItemGrenadeExplosive>() && item.prefab.Prefab.GetComponent<ItemGrenade>() && item.prefab.Prefab.GetComponent<ParticleScriptExplosion>());
		if (!deathGrenadeItem) {
			throw new MissingMemberException("Standard explosive grenade prefab missing.");
		}
		return deathGrenadeItem;
	}

	/// <summary>
	/// Runs on the local host avatar's death at a finite position in a generated stage.
	/// deathExplosionUses.TryConsume decides, from the stage, the room and whether a living ally is
	/// close, whether a use remains. The explosion plays locally at once; in multiplayer it is also
	/// queued for guests with a 5 second deadline and handed to the carrier in the same call.
	/// </summary>
	internal void TriggerDeathExplosion(PlayerAvatar player, Vector3 position) {
		try {
			if (!DeathExplosionEnabled() || !player || !ReferenceEquals(player, PlayerAvatar.instance) || !player.playerHealth || player.playerHealth.isMenuAvatar || !ShotGeometry.Finite(position)) {
				return;
			}
			if (!LevelGenerator.Instance || !LevelGenerator.Instance.Generated) {
				return;
			}
			object room = SemiFunc.IsMultiplayer() ? network.Room : RunManager.instance;
			if (!deathExplosionUses.TryConsume(LevelGenerator.Instance, room, HasNearbyLivingAlly(player, position))) {
				return;
			}
			EmitLocalDeathExplosion(player, position);
			if (!SemiFunc.IsMultiplayer()) {
				return;
			}
			deathExplosionPending = true;
			deathExplosionPlayer = player;
			deathExplosionPosition = position;
			deathExplosionStage = LevelGenerator.Instance;
			deathExplosionRoom = network.Room;
			deathExplosionDeadline = Time.unscaledTime + 5f;
			UpdateDeathExplosionProxy();
		} catch (Exception ex) {
			Logger.LogError("[DeathExplosion] Could not emit death explosion: " + ex);
		}
	}

	/// <summary>
	/// Counts an ally as nearby when DeathExplosionRules places its squared distance inside the
	/// exclusion radius, or when its position is not finite. Self, menu avatars and dead players
	/// are skipped.
	/// </summary>
	private bool HasNearbyLivingAlly(PlayerAvatar player, Vector3 deathPosition) {
		foreach (PlayerAvatar other in SemiFunc.PlayerGetAll()) {
			if (!other || ReferenceEquals(other, player) || !other.playerHealth || other.playerHealth.isMenuAvatar || (bool)avatarDead.GetValue(other)) {
				continue;
			}
			Vector3 otherPosition = other.transform.position;
			if (!ShotGeometry.Finite(otherPosition) || DeathExplosionRules.AllyWithinExclusionRadius((otherPosition - deathPosition).sqrMagnitude)) {
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Reproduces a grenade blast without a grenade. A holder, destroyed after 1 second, gets
	/// disabled ParticleScriptExplosion and ItemGrenadeExplosive components, copies the preset from
	/// the grenade prefab, and has the private explosion prefab and hurt attribution set to the
	/// dying player; the explicit Explosion call then does the work. NeedField throws if those
	/// private fields change.
	/// </summary>
	private void EmitLocalDeathExplosion(PlayerAvatar player, Vector3 position) {
		ParticleScriptExplosion template = FindDeathGrenade().prefab.Prefab.GetComponent<ParticleScriptExplosion>();
		GameObject explosionPrefab = Resources.Load<GameObject>("Effects/Part Prefab Explosion");
		if (!explosionPrefab || !template.explosionPreset) {
			throw new MissingMemberException("Grenade explosion resources missing.");
		}
		GameObject holder = new GameObject("HostVeteranSurvivor.DeathExplosion");
		Destroy(holder, 1f);
		holder.transform.position = position;
		ParticleScriptExplosion explosion = holder.AddComponent<ParticleScriptExplosion>();
		explosion.enabled = false;
		explosion.explosionPreset = template.explosionPreset;
		NeedField(typeof(ParticleScriptExplosion), "explosionPrefab", typeof(GameObject)).SetValue(explosion, explosionPrefab);
		NeedField(typeof(ParticleScriptExplosion), "playerCausingHurtOverride", typeof(PlayerAvatar)).SetValue(explosion, player);
		ItemGrenadeExplosive grenade = holder.AddComponent<ItemGrenadeExplosive>();
		grenade.enabled = false;
		NeedField(typeof(ItemGrenadeExplosive), "particleScriptExplosion", typeof(ParticleScriptExplosion)).SetValue(grenade, explosion);
		grenade.Explosion();
	}

	/// <summary>
	/// Per-frame guest side of the death explosion. It keeps one disabled carrier grenade parked
	/// off-map per stage and room, and once a pending explosion exists and the carrier has been
	/// ready for 0.75 seconds, it sends activator, position and TickEnd RPCs and destroys the
	/// carrier. A fresh carrier is then spawned after the retry delay.
	/// </summary>
	private void UpdateDeathExplosionProxy() {
		if (!DeathExplosionEnabled() || !SemiFunc.IsMultiplayer() || !LevelGenerator.Instance || !LevelGenerator.Instance.Generated || !PlayerAvatar.instance) {
			CleanupDeathExplosion();
			return;
		}
		try {
			object stage = LevelGenerator.Instance;
			object room = network.Room;
			// On a stage or room change, a pending explosion is dropped only if it belonged to a
			// different stage or room. The old carrier is destroyed and a respawn is allowed at
			// once.
			if (deathGrenadeStage != stage || deathGrenadeRoom != room) {
				if (deathExplosionPending && (deathExplosionStage != stage || deathExplosionRoom != room)) {
					deathExplosionPending = false;
				}
				DestroyDeathGrenadeProxy();
				deathGrenadeStage = stage;
				deathGrenadeRoom = room;
				deathGrenadeRetryAt = 0f;
			}
			if (deathExplosionPending && Time.unscaledTime > deathExplosionDeadline) {
				deathExplosionPending = false;
				deathExplosionPlayer = null;
				Logger.LogWarning("[DeathExplosion] Guest explosion preparation timed out; host explosion already occurred.");
			}
			// A dead local player spawns no new carrier unless an explosion is still waiting to be
			// replayed.
			if (!deathExplosionPending && (bool)avatarDead.GetValue(PlayerAvatar.instance)) {
				return;
			}
			if (!deathGrenadeProxy) {
				if (Time.unscaledTime < deathGrenadeRetryAt) {
					return;
				}
				// Spawning sets the 3 second retry clock, so a failed or used carrier is not
				// respawned every frame.
				deathGrenadeRetryAt = Time.unscaledTime + 3f;
				Vector3 parked = (Vector3)disabledPosition.GetValue(AssetManager.instance);
				deathGrenadeProxy = REPOLib.Modules.NetworkPrefabs.SpawnNetworkPrefab(FindDeathGrenade().prefab, parked, Quaternion.identity, 0, new object[] { 1f, 1f, 1f });
				if (!deathGrenadeProxy) {
					throw new InvalidOperationException("Death grenade carrier spawn failed.");
				}
				// Only the Photon view components stay enabled, so the carrier can receive RPCs
				// without grenade logic, collisions or physics running.
				foreach (MonoBehaviour behaviour in deathGrenadeProxy.GetComponentsInChildren<MonoBehaviour>(true)) {
					if (behaviour && behaviour.GetType().Name != "PhotonView" && behaviour.GetType().Name != "PhotonTransformView") {
						behaviour.enabled = false;
					}
				}
				foreach (Collider collider in deathGrenadeProxy.GetComponentsInChildren<Collider>(true)) {
					collider.enabled = false;
				}
				Rigidbody body = deathGrenadeProxy.GetComponent<Rigidbody>();
				body.isKinematic = true;
				body.useGravity = false;
				body.detectCollisions = false;
				deathGrenadeReadyAt = Time.unscaledTime + 0.75f;
			}
			string roster = network.Roster(out _);
			if (roster != deathGrenadeRoster) {
				deathGrenadeRoster = roster;
				deathGrenadeReadyAt = Time.unscaledTime + 0.75f;
			}
			if (!deathExplosionPending || Time.unscaledTime < deathGrenadeReadyAt) {
				return;
			}
			// A view id of 0 or less skips SetActivatorRPC; the explosion still fires at the
			// recorded position.
			int activatorId = deathExplosionPlayer ? network.ViewId(deathExplosionPlayer.gameObject) : 0;
			deathExplosionPending = false;
			if (activatorId > 0) {
				network.Rpc(deathGrenadeProxy, "SetActivatorRPC", true, new object[] { activatorId });
			}
			network.Rpc(deathGrenadeProxy, "SetPositionRPC", true, new object[] { deathExplosionPosition, Quaternion.identity });
			network.Rpc(deathGrenadeProxy, "TickEndRPC", true, Array.Empty<object>());
			deathExplosionPlayer = null;
			DestroyDeathGrenadeProxy();
		} catch (Exception ex) {
			DestroyDeathGrenadeProxy();
			deathGrenadeRetryAt = Time.unscaledTime + 3f;
			Logger.LogWarning("[DeathExplosion] Guest explosion carrier failed: " + ex);
		}
	}

	/// <summary>
	/// Clears the fields before the network destroy, so a throwing destroy does not leave a stale
	/// carrier. The roster is reset so the next carrier restarts its ready delay.
	/// </summary>
	private void DestroyDeathGrenadeProxy() {
		GameObject proxy = deathGrenadeProxy;
		deathGrenadeProxy = null;
		deathGrenadeRoster = null;
		if (!proxy) {
			return;
		}
		try {
			network.Destroy(proxy);
		} catch (Exception ex) {
			Logger.LogWarning("[DeathExplosion] Carrier cleanup failed: " + ex.Message);
		}
	}

	private void CleanupDeathExplosion() {
		deathExplosionPending = false;
		deathExplosionPlayer = null;
		DestroyDeathGrenadeProxy();
		deathGrenadeStage = deathGrenadeRoom = null;
		deathGrenadeRetryAt = 0f;
	}

	/// <summary>
	/// InvincibilitySeconds is limited to 0–10, and DistanceMultiplier to 0.1–3. HoldKey is shared
	/// with the shotgun trigger in LateUpdate.
	/// </summary>
	private void BindDodgeSettings() {
		dodgeEnabled = Config.Bind("EmergencyDodge", "Enabled", true, "Enable emergency sliding while HoldKey is held. Also requires General.Enabled. Host/solo only.");
		dodgeInvincibilitySeconds = Config.Bind("EmergencyDodge", "InvincibilitySeconds", 0.5f, new ConfigDescription("Native invincibility after a successful dodge, in game seconds. 0 disables it. Also affects other damage handled by native invincibility, including shotgun self-damage.", new AcceptableValueRange<float>(0f, 10f)));
		dodgeDistanceMultiplier = Config.Bind("EmergencyDodge", "DistanceMultiplier", 1.3f, new ConfigDescription("Scale the automatic dodge's initial slide velocity and decay vector. 1 restores previous distance; 1.3 is approximately 30% farther. Obstacles, input and physics affect actual travel. Does not change normal slides or duration.", new AcceptableValueRange<float>(0.1f, 3f)));
		dodgeKey = Config.Bind("EmergencyDodge", "HoldKey", new KeyboardShortcut(KeyCode.R), "Hold to evade incoming attacks, including while airborne or crouching. No activation while tumbling or already sliding; release to stop accepting attacks. Replaces ActivationKey/WindowSeconds from 1.1.0. Default R. This key also arms the unarmed shotgun (hold + Interact). None disables both key-triggered actions.");
	}

	/// <summary>
	/// Fixed stamina cost of a dodge, subtracted in TryEmergencyDodge and clamped at zero.
	/// NoInlining keeps the call a separate method that the JIT does not fold into callers.
	/// </summary>
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	internal float DodgeStaminaCost(PlayerController controller) {
		return 5f;
	}

	private void InitializeDodge() {
		dodgeHealth = NeedField(typeof(PlayerHealth), "health", typeof(int));
		dodgeInvincible = NeedField(typeof(PlayerHealth), "invincibleTimer", typeof(float));
		dodgeGodMode = NeedField(typeof(PlayerHealth), "godMode", typeof(bool));
		dodgeKinematic = NeedField(typeof(PlayerController), "kinematicTimer", typeof(float));
		dodgeMoveForce = NeedField(typeof(PlayerController), "MoveForceTimer", typeof(float));
		dodgeCanSlide = NeedField(typeof(PlayerController), "CanSlide", typeof(bool));
		dodgeSlideTimer = NeedField(typeof(PlayerController), "SlideTimer", typeof(float));
		dodgeSlideDirection = NeedField(typeof(PlayerController), "SlideDirection", typeof(Vector3));
		dodgeSlideCurrent = NeedField(typeof(PlayerController), "SlideDirectionCurrent", typeof(Vector3));
		dodgeCrouchActive = NeedField(typeof(PlayerController), "CrouchActiveTimer", typeof(float));
		dodgeCrouchInactive = NeedField(typeof(PlayerController), "CrouchInactiveTimer", typeof(float));
		dodgeSprinted = NeedField(typeof(PlayerController), "SprintedTimer", typeof(float));
		dodgeRecharge = NeedField(typeof(PlayerController), "sprintRechargeTimer", typeof(float));
	}

	/// <summary>
	/// True only during main gameplay with the host's own avatar and controller linked, a
	/// non-kinematic body not already sliding, stamina left (or debug energy), no input, kinematic
	/// or move-force timers running, positive health, the avatar spawned and not tumbling, and no
	/// map, menu, chat or IMGUI keyboard focus active.
	/// </summary>
	private bool CanEmergencyDodge(PlayerHealth health) {
		if (!isActiveAndEnabled || !RoleEnabled || HostRoleSeries.RoleMenu.InputBlocked || !dodgeEnabled.Value || !GameManager.instance || !RunManager.instance || !InputManager.instance || !SemiFunc.IsMasterClientOrSingleplayer() || SemiFunc.MenuLevel()
			|| !GameDirector.instance || GameDirector.instance.DisableInput || GameDirector.instance.currentState != GameDirector.gameState.Main || Time.timeScale <= 0f) {
			return false;
		}
		PlayerAvatar player = PlayerAvatar.instance;
		PlayerController controller = PlayerController.instance;
		if (!health || !player || player.playerHealth != health || !controller || controller.playerAvatarScript != player || !controller.rb || controller.rb.isKinematic || !controller.CollisionController || controller.Sliding
			|| (!controller.DebugEnergy && controller.EnergyCurrent <= 0f) || (float)inputDisabled.GetValue(controller) > 0f || (float)dodgeKinematic.GetValue(controller) > 0f || (float)dodgeMoveForce.GetValue(controller) > 0f || (int)dodgeHealth.GetValue(health) <= 0) {
			return false;
		}
		if (LevelGenerator.Instance is null || !LevelGenerator.Instance.Generated || (bool)avatarDisabled.GetValue(player) || (bool)avatarDead.GetValue(player) || (bool)avatarTumbling.GetValue(player) || !(bool)avatarSpawned.GetValue(player)) {
			return false;
		}
		if (player.mapToolController && (bool)mapActive.GetValue(player.mapToolController)) {
			return false;
		}
		if (MenuManager.instance && (int)menuState.GetValue(MenuManager.instance) == 0) {
			return false;
		}
		if (ChatManager.instance && (bool)chatActive.GetValue(ChatManager.instance)) {
			return false;
		}
		// keyboardControl is 0 when no IMGUI control holds keyboard focus.
		return GUIUtility.keyboardControl == 0;
	}

	/// <summary>
	/// The main key and every listed modifier must be held. KeyCode.None as the main key turns off
	/// both the dodge and the shotgun trigger.
	/// </summary>
	private bool DodgeKeyHeld() {
		KeyboardShortcut shortcut = dodgeKey.Value;
		if (shortcut.MainKey == KeyCode.None || !UnityInput.Current.GetKey(shortcut.MainKey)) {
			return false;
		}
		foreach (KeyCode modifier in shortcut.Modifiers) {
			if (!UnityInput.Current.GetKey(modifier)) {
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Only positive damage from a non-negative enemy index can start a dodge.
	/// </summary>
	internal bool TryDirectEmergencyDodge(PlayerHealth health, int damage, int enemyIndex) {
		return enemyIndex >= 0 && damage > 0 && TryEmergencyDodge(health);
	}

	/// <summary>
	/// Starts a slide straight away by writing the controller's private slide and crouch fields. It
	/// needs dodge energy, CanEmergencyDodge, the held key, no dodge this frame and no active
	/// invincibility or god mode. It spends one energy charge and the stamina cost, opens a
	/// control-dodge window and optional invincibility, then plays slide and smoke effects; a
	/// failing effect does not undo the dodge, which still returns true.
	/// </summary>
	internal bool TryEmergencyDodge(PlayerHealth health) {
		// Refreshes the energy counter for the current session before Remaining is checked.
		UpdateAmmoContext();
		if (dodgeEnergy.Remaining <= 0 || !CanEmergencyDodge(health) || !DodgeKeyHeld() || lastDodgeFrame == Time.frameCount || (float)dodgeInvincible.GetValue(health) > 0f || (bool)dodgeGodMode.GetValue(health)) {
			return false;
		}
		PlayerController controller = PlayerController.instance;
		float slideTime = controller.SlideTime;
		// Uses the faster of walk and sprint speed: with MoveSpeed 2 and SprintSpeed 5 the base is
		// 5, before the DistanceMultiplier scaling.
		float speed = Mathf.Max(controller.MoveSpeed, controller.SprintSpeed);
		if (float.IsNaN(slideTime) || float.IsInfinity(slideTime) || slideTime <= 0f || float.IsNaN(speed) || float.IsInfinity(speed) || speed <= 0f) {
			return false;
		}
		speed = DodgeMotion.ScaleSpeed(speed, dodgeDistanceMultiplier.Value);
		Vector3 direction = new Vector3(SemiFunc.InputMovementX(), 0f, SemiFunc.InputMovementY());
		if (!ShotGeometry.Finite(direction)) {
			return false;
		}
		// Little or no movement input slides backwards. A 0.1 stick deflection gives a squared
		// magnitude of 0.01, which is not above the limit, so it still counts as no input.
		direction = direction.sqrMagnitude > 0.01f ? direction.normalized : Vector3.back;
		// Recorded before any side effect, so later damage callbacks in the same frame are
		// refused.
		lastDodgeFrame = Time.frameCount;
		// A dodge cancels a running shot; the temporary gun and pose are cleaned up and busy is
		// cleared here.
		if (busy) {
			StopAllCoroutines();
			CleanupShot(true);
			busy = false;
		}
		dodgeCanSlide.SetValue(controller, false);
		dodgeSprinted.SetValue(controller, 0f);
		dodgeSlideDirection.SetValue(controller, direction * speed);
		dodgeSlideCurrent.SetValue(controller, direction * speed);
		dodgeSlideTimer.SetValue(controller, slideTime);
		dodgeCrouchInactive.SetValue(controller, 0f);
		// Crouch is held at least for the slide time and no less than the controller's minimum
		// crouch time.
		dodgeCrouchActive.SetValue(controller, Mathf.Max(slideTime, controller.CrouchTimeMin));
		controller.CrouchOverride(slideTime);
		controller.Crouching = true;
		controller.sprinting = false;
		controller.Sliding = true;
		dodgeEnergy.TryConsume();
		controller.moving = true;
		controller.CanInteract = false;
		if (!controller.DebugEnergy) {
			controller.EnergyCurrent = Mathf.Max(0f, controller.EnergyCurrent - DodgeStaminaCost(controller));
		}
		// The sprint recharge delay is pushed to at least 1 second.
		dodgeRecharge.SetValue(controller, Mathf.Max(1f, (float)dodgeRecharge.GetValue(controller)));
		float invincibleSeconds = dodgeInvincibilitySeconds.Value;
		ProtectControlDodge(controller.playerAvatarScript, slideTime, invincibleSeconds);
		if (!float.IsNaN(invincibleSeconds) && !float.IsInfinity(invincibleSeconds) && invincibleSeconds > 0f) {
			// Never shortens existing invincibility: the timer becomes the larger of its current
			// value and the clamped setting.
			health.InvincibleSet(Mathf.Max((float)dodgeInvincible.GetValue(health), Mathf.Clamp(invincibleSeconds, 0f, 10f)));
		}
		controller.ChangeState();
		try {
			controller.playerAvatarScript.Slide();
		} catch (Exception ex) {
			Logger.LogWarning("Emergency slide effect failed: " + ex.Message);
		}
		try {
			EmitTumbleBreakSmoke(controller.playerAvatarScript, false);
		} catch (Exception ex) {
			Logger.LogWarning("Emergency dodge smoke failed: " + ex.Message);
		}
		return true;
	}

	/// <summary>
	/// Binds every setting with SaveOnConfigSet off, so binding and importing do not rewrite the
	/// file per entry. The previous value is restored in finally. On a config error the plugin
	/// disables itself before writing anything; otherwise it saves once and continues with
	/// InitializePlugin.
	/// </summary>
	private void Awake() {
		bool saveOnConfigSet = Config.SaveOnConfigSet;
		Config.SaveOnConfigSet = false;
		try {
			// The plugin's own file is read before binding, so ImportLegacySettings still sees
			// keys that binding would not keep.
			Dictionary<string, string> previous = LegacySettings.ReadFile(Config.ConfigFilePath);
			BindShotgunSettings();
			BindDodgeSettings();
			BindReloadSettings();
			ImportLegacySettings(previous);
		} catch (Exception ex) {
			enabled = false;
			Logger.LogError("Configuration could not be loaded; original config files were not modified: " + ex);
			return;
		} finally {
			Config.SaveOnConfigSet = saveOnConfigSet;
		}
		try {
			Config.Save();
		} catch (Exception ex) {
			Logger.LogWarning("Could not save integrated settings: " + ex.Message);
		}
		InitializePlugin();
	}

	private void BindShotgunSettings() {
		modEnabled = Config.Bind("General", "Enabled", true, "Enable all integrated features, including the once-per-stage death explosion, for the local host or single-player only.");
		selfDamagePerShot = Config.Bind("Shooting", "SelfDamagePerShot", 10, new ConfigDescription("Health cost per fired shot. 0 disables self-damage. Applied through the vanilla health-donation damage path.", new AcceptableValueRange<int>(0, 1000)));
		// A value of 0 falls back to the template's shootCooldown; LateUpdate enforces at least
		// 0.1 seconds either way.
		cooldownOverride = Config.Bind("Shooting", "CooldownSeconds", 0f, new ConfigDescription("0 uses the vanilla shotgun cooldown. The temporary shot lifecycle must also finish before the next shot.", new AcceptableValueRange<float>(0f, 60f)));
		shotgunPrefabName = Config.Bind("Shooting", "ShotgunPrefabName", "", "Optional exact vanilla shotgun PrefabName. Empty searches the catalog.");
		Config.Bind("Shooting", "MuzzleRightOffset", 0.3f, "Legacy setting, unused since 1.3.1. The muzzle now follows the actual right hand. Use HandForwardOffset for adjustment.");
		handForwardOffset = Config.Bind("Shooting", "HandForwardOffset", 0.08f, new ConfigDescription("Distance ahead of the actual right-hand grabber, along the viewing direction, in game units.", new AcceptableValueRange<float>(0f, 0.4f)));
		warmupSeconds = Config.Bind("Network", "SpawnWarmupSeconds", 0.2f, new ConfigDescription("Time for the temporary vanilla gun to initialize before firing. Live multiplayer timing is unverified.", new AcceptableValueRange<float>(0.1f, 2f)));
		iconWarmupSeconds = Config.Bind("Network", "IconWarmupSeconds", 5f, new ConfigDescription("Wait after spawning a full-size offscreen shotgun so guests can cache a normal inventory icon before tiny emitters. Repeated after map/roster changes. This is a timed safeguard, not a remote completion acknowledgement. Existing blank PNGs must first be removed on affected PCs.", new AcceptableValueRange<float>(1f, 30f)));
		poseSeconds = Config.Bind("Visuals", "ArmHoldSeconds", 0.9f, new ConfigDescription("Game seconds to keep the arm raised AFTER firing. Replaces GrabPoseSeconds from 1.8 and earlier.", new AcceptableValueRange<float>(0.1f, 3f)));
		poseLeadSeconds = Config.Bind("Visuals", "ArmRaiseSeconds", 0.65f, new ConfigDescription("Minimum game seconds between notifying observers to raise the arm and firing. Automatically extended for the native pose speed. Replaces PoseLeadSeconds from 1.8 and earlier.", new AcceptableValueRange<float>(0.1f, 3f)));
	}

	/// <summary>
	/// Resolves the reflected fields (any mismatch throws), creates the network wrapper, applies
	/// every Harmony patch in this assembly, publishes Current and registers the role. Any failure
	/// unpatches and disables the plugin.
	/// </summary>
	private void InitializePlugin() {
		try {
			avatarDisabled = NeedField(typeof(PlayerAvatar), "isDisabled", typeof(bool));
			avatarTumbling = NeedField(typeof(PlayerAvatar), "isTumbling", typeof(bool));
			avatarDead = NeedField(typeof(PlayerAvatar), "deadSet", typeof(bool));
			avatarSpawned = NeedField(typeof(PlayerAvatar), "spawned", typeof(bool));
			menuState = NeedField(typeof(MenuManager), "currentMenuState", typeof(int));
			chatActive = NeedField(typeof(ChatManager), "chatActive", typeof(bool));
			mapActive = NeedField(typeof(MapToolController), "Active", typeof(bool));
			grabCamera = NeedField(typeof(PhysGrabber), "playerCamera", typeof(Camera));
			inputDisabled = NeedField(typeof(PlayerController), "InputDisableTimer", typeof(float));
			lastGrabber = NeedField(typeof(PhysGrabObject), "lastPlayerGrabbing", typeof(PlayerAvatar));
			gunPhys = NeedField(typeof(ItemGun), "physGrabObject", typeof(PhysGrabObject));
			disabledPosition = NeedField(typeof(AssetManager), "physDisabledPosition", typeof(Vector3));
			InitializeDodge();
			network = new NativeNetwork();
			harmony = new Harmony(PluginId);
			harmony.PatchAll(typeof(Plugin).Assembly);
			Current = this;
			RegisterRole();
			Logger.LogInfo(string.Format("Host Veteran Survivor 1.7.2 loaded: role menu=F5; Enabled={0}; dodge=hold {1}; self-damage={2}.", modEnabled.Value, dodgeKey.Value, selfDamagePerShot.Value));
		} catch (Exception ex) {
			try {
				harmony?.UnpatchAll(PluginId);
			} catch {
			}
			enabled = false;
			Logger.LogError("Unsupported game/network API; mod disabled: " + ex);
		}
	}

	/// <summary>
	/// Looks up a public or non-public instance field and requires its declared type to match
	/// exactly, or throws MissingFieldException naming the type and field.
	/// </summary>
	private static FieldInfo NeedField(Type owner, string name, Type expected) {
		FieldInfo field = owner.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
		if (field == null || field.FieldType != expected) {
			throw new MissingFieldException(owner.FullName, name);
		}
		return field;
	}

	/// <summary>
	/// Runs valuable reloading, fading-gun cleanup (forced when the role is off) and icon
	/// preparation, then starts a shot when the dodge key is held and Interact is pressed in the
	/// same frame. An icon-preparation failure disables the whole plugin, which triggers OnDisable
	/// cleanup.
	/// </summary>
	private void LateUpdate() {
		UpdateValuableReload();
		CleanupFadingGuns(!RoleEnabled);
		try {
			UpdateIconPreparation();
		} catch (Exception ex) {
			iconGate.Reset();
			enabled = false;
			Logger.LogError("Icon preparation failed; unarmed shotgun disabled for this run: " + ex);
			return;
		}
		if (!RoleEnabled || busy || Time.timeScale <= 0f || Time.time < nextShotAt || !GameManager.instance || !RunManager.instance || !InputManager.instance) {
			return;
		}
		try {
			if (!DodgeKeyHeld() || !InputManager.instance.KeyDown(InputKey.Interact)) {
				return;
			}
			// An interaction prompt seen this frame or recently takes priority over firing.
			if (InteractionBlocksFire()) {
				if (interactionBlockedLogCount++ < 10) {
					Logger.LogInfo("Unarmed fire skipped: interaction prompt/action has priority.");
				}
				return;
			}
			if (!iconGate.Ready(Time.unscaledTime)) {
				if (Time.unscaledTime >= nextIconNotice) {
					nextIconNotice = Time.unscaledTime + 3f;
					Logger.LogInfo("Shot skipped: preparing normal shotgun icons. Press E again after preparation.");
				}
				return;
			}
			if (!CanFire() || !FindShotgun()) {
				return;
			}
			busy = true;
			// The cooldown runs from the start of the shot sequence, and busy also blocks new
			// shots until the sequence ends. Example: a template cooldown of 0.05 is raised to 0.1
			// seconds.
			float cooldown = cooldownOverride.Value > 0f ? cooldownOverride.Value : shotgunTemplate.shootCooldown;
			nextShotAt = Time.time + Mathf.Max(0.1f, cooldown);
			StartCoroutine(GuardedShot());
		} catch (Exception ex) {
			busy = false;
			// A failure to start pushes the next attempt 2 seconds out.
			nextShotAt = Time.time + 2f;
			Logger.LogError("Could not start unarmed shot: " + ex);
		}
	}

	/// <summary>
	/// Dodge energy only recharges during main gameplay in a generated level. The HUD is updated
	/// last, so it shows this frame's ammo and energy.
	/// </summary>
	private void Update() {
		UpdateAmmoContext();
		if (GameManager.instance && RunManager.instance && !SemiFunc.MenuLevel() && SemiFunc.IsMasterClientOrSingleplayer() && !(LevelGenerator.Instance is null) && LevelGenerator.Instance.Generated
			&& GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main) {
			dodgeEnergy.Advance(Time.deltaTime);
		}
		UpdateTumbleBonuses();
		UpdateTumbleSmokeProxy();
		UpdateDeathExplosionProxy();
		UpdateSmokeTrail();
		UpdateAmmoHud();
	}

	/// <summary>
	/// Any text that InteractionFireGate classifies as an interaction prompt blocks firing for the
	/// gate's window.
	/// </summary>
	internal void ObserveInteractionPrompt(string rawText, string localizedText) {
		if (InteractionFireGate.IsInteractionPrompt(rawText, localizedText)) {
			ObserveLocalInteraction();
		}
	}

	internal void ObserveLocalInteraction() {
		interactionGate.Observe(Time.frameCount, Time.time);
	}

	private bool InteractionBlocksFire() {
		return interactionGate.IsBlocked(Time.frameCount, Time.time);
	}

	/// <summary>
	/// Checked before a shot starts and again at each stage of ShotSequence, so opening a menu,
	/// grabbing something, tumbling or dying mid-sequence cancels the shot. It needs ammo, a ready
	/// icon primer and empty hands.
	/// </summary>
	private bool CanFire() {
		if (HostRoleSeries.RoleMenu.InputBlocked || ammo.Remaining <= 0) {
			return false;
		}
		if (!iconPrimer || !iconGate.Ready(Time.unscaledTime)) {
			return false;
		}
		if (!GameManager.instance || !RunManager.instance || !RoleEnabled || !SemiFunc.IsMasterClientOrSingleplayer() || SemiFunc.MenuLevel()) {
			return false;
		}
		if (InteractionBlocksFire()) {
			return false;
		}
		PlayerAvatar player = PlayerAvatar.instance;
		PlayerController controller = PlayerController.instance;
		PhysGrabber grabber = PhysGrabber.instance;
		if (!player || !player.playerHealth || !controller || !grabber || !(Camera)grabCamera.GetValue(grabber)) {
			return false;
		}
		if (LevelGenerator.Instance is null || !LevelGenerator.Instance.Generated || (float)inputDisabled.GetValue(controller) > 0f) {
			return false;
		}
		if ((bool)avatarDisabled.GetValue(player) || (bool)avatarTumbling.GetValue(player) || (bool)avatarDead.GetValue(player) || !(bool)avatarSpawned.GetValue(player)) {
			return false;
		}
		if (grabber.grabbed || grabber.grabbedObjectTransform || controller.physGrabObject) {
			return false;
		}
		if (player.mapToolController && (bool)mapActive.GetValue(player.mapToolController)) {
			return false;
		}
		if (MenuManager.instance && (int)menuState.GetValue(MenuManager.instance) == 0) {
			return false;
		}
		if (ChatManager.instance && (bool)chatActive.GetValue(ChatManager.instance)) {
			return false;
		}
		return GUIUtility.keyboardControl == 0;
	}

	/// <summary>
	/// Keeps a full-size shotgun parked off-map for the icon warmup, so peers see a normal-size gun
	/// before the tiny emitters. When iconGate.Refresh reports a change of stage, room or roster,
	/// any shot is cancelled and the primer replaced. A primer is spawned only once every expected
	/// peer has spawned. Exceptions propagate to LateUpdate, which disables the plugin.
	/// </summary>
	private void UpdateIconPreparation() {
		bool available = RoleEnabled && GameManager.instance && RunManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && !SemiFunc.MenuLevel() && !(LevelGenerator.Instance is null) && LevelGenerator.Instance.Generated;
		if (!available) {
			iconGate.Reset();
			CleanupIconPrimer();
			return;
		}
		bool multiplayer = SemiFunc.IsMultiplayer();
		int expectedPlayers = 1;
		string roster = multiplayer ? network.Roster(out expectedPlayers) : "solo";
		List<PlayerAvatar> players = SemiFunc.PlayerGetList();
		// Peers are ready only if the player list holds at least as many avatars as the roster
		// expects and every one has spawned.
		bool peersReady = players != null && players.Count >= expectedPlayers && players.All(player => player && (bool)avatarSpawned.GetValue(player));
		if (iconGate.Refresh(LevelGenerator.Instance, multiplayer ? network.Room : null, roster, peersReady)) {
			CleanupShot(false);
			CleanupFadingGuns(true);
			StopAllCoroutines();
			busy = false;
			CleanupIconPrimer();
		}
		// A started gate whose primer has vanished falls through, so the primer is respawned and
		// the warmup restarted.
		if (!peersReady || (iconGate.Started && iconPrimer)) {
			return;
		}
		if (iconPrimer) {
			CleanupIconPrimer();
		}
		iconGate.Reset();
		// Reset followed by Refresh re-keys the gate to the current stage, room and roster before
		// Begin starts its timer.
		iconGate.Refresh(LevelGenerator.Instance, multiplayer ? network.Room : null, roster, peersReady);
		if (!FindShotgun()) {
			return;
		}
		Vector3 parked = (Vector3)disabledPosition.GetValue(AssetManager.instance);
		iconPrimer = REPOLib.Modules.NetworkPrefabs.SpawnNetworkPrefab(shotgunItem.prefab, parked, Quaternion.identity, 0, new object[] { 1f, 1f, 1f });
		if (!iconPrimer) {
			throw new InvalidOperationException("Normal-size icon primer did not spawn.");
		}
		ItemAttributes attributes = iconPrimer.GetComponent<ItemAttributes>();
		PhysGrabObject phys = iconPrimer.GetComponent<PhysGrabObject>();
		Rigidbody body = iconPrimer.GetComponent<Rigidbody>();
		if (!attributes || !phys || !body) {
			throw new InvalidOperationException("Icon primer components missing.");
		}
		// The primer stays inert: no attributes or grab logic, no colliders, gravity or
		// collisions.
		attributes.enabled = false;
		phys.enabled = false;
		foreach (Collider collider in iconPrimer.GetComponentsInChildren<Collider>(true)) {
			collider.enabled = false;
		}
		body.useGravity = false;
		body.detectCollisions = false;
		body.isKinematic = true;
		iconGate.Begin(Time.unscaledTime, iconWarmupSeconds.Value);
		Logger.LogInfo("Normal-size shotgun icon preparation started; wait=" + iconWarmupSeconds.Value + "s; peers=" + roster);
	}

	/// <summary>
	/// Throws when a primer exists but cannot be destroyed, so the caller knows it still exists.
	/// </summary>
	private void CleanupIconPrimer() {
		if (!iconPrimer) {
			iconPrimer = null;
			return;
		}
		if (DestroyProxy(iconPrimer)) {
			iconPrimer = null;
			return;
		}
		throw new InvalidOperationException("Could not remove the previous icon primer.");
	}

	/// <summary>
	/// Cached once found; otherwise it searches at most every 2 unscaled seconds. With an exact
	/// name the prefab name must match ignoring case; otherwise prefab or item names containing
	/// "shotgun" qualify. A normalized name of "itemgunshotgun" sorts first, then ordinal prefab
	/// name, and the first gun with a muzzle, bullet, pellets and positive range wins.
	/// </summary>
	private bool FindShotgun() {
		if (shotgunTemplate && shotgunItem) {
			return true;
		}
		if (!StatsManager.instance || Time.unscaledTime < nextCatalogAttempt) {
			return false;
		}
		nextCatalogAttempt = Time.unscaledTime + 2f;
		string exact = shotgunPrefabName.Value.Trim();
		IEnumerable<Item> candidates = REPOLib.Modules.Items.AllItems
			.Where(item => item && item.prefab != null && item.prefab.IsValid())
			.Where(item => exact.Length > 0
				? string.Equals(item.prefab.PrefabName, exact, StringComparison.OrdinalIgnoreCase)
				: ContainsShotgun(item.prefab.PrefabName) || ContainsShotgun(item.name))
			.OrderBy(item => NormalizeName(item.prefab.PrefabName) == "itemgunshotgun" ? 0 : 1)
			.ThenBy(item => item.prefab.PrefabName, StringComparer.Ordinal);
		foreach (Item item in candidates) {
			GameObject prefab = item.prefab.Prefab;
			if (!prefab) {
				continue;
			}
			ItemGun gun = prefab.GetComponent<ItemGun>();
			if (gun && gun.gunMuzzle && gun.bulletPrefab && gun.numberOfBullets > 0 && !(gun.gunRange <= 0f)) {
				shotgunItem = item;
				shotgunTemplate = gun;
				Logger.LogInfo(string.Format("Vanilla shot source: {0}; path={1}; pellets={2}; range={3}; cooldown={4}", item.prefab.PrefabName, item.prefab.ResourcePath, gun.numberOfBullets, gun.gunRange, gun.shootCooldown));
				return true;
			}
		}
		Logger.LogWarning("Vanilla shotgun data is not available yet. Try after level loading, or set its exact ShotgunPrefabName.");
		return false;
	}

	private static bool ContainsShotgun(string name) {
		return name != null && name.IndexOf("shotgun", StringComparison.OrdinalIgnoreCase) >= 0;
	}

	/// <summary>
	/// Keeps letters and digits in lower case: "Item Gun_Shotgun" becomes "itemgunshotgun".
	/// </summary>
	private static string NormalizeName(string name) {
		return new string((name ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
	}

	/// <summary>
	/// C# forbids yield return inside a try that has a catch, so each MoveNext runs in its own
	/// try/catch and the value is yielded outside it. A thrown step logs, pushes the next shot 2
	/// seconds out and ends the loop. The finally block cleans up after a normal end, an error or
	/// disposal, and keeps muzzle effects.
	/// </summary>
	private IEnumerator GuardedShot() {
		IEnumerator shot = ShotSequence();
		try {
			while (true) {
				object current;
				try {
					if (!shot.MoveNext()) {
						break;
					}
					current = shot.Current;
				} catch (Exception ex) {
					nextShotAt = Time.time + 2f;
					Logger.LogError("Unarmed shot failed: " + ex);
					break;
				}
				yield return current;
			}
		} finally {
			(shot as IDisposable)?.Dispose();
			CleanupShot(true);
			busy = false;
		}
	}

	/// <summary>
	/// Runs one shot. It raises the right-arm pose, spawns a tiny hidden vanilla shotgun off-map
	/// and waits for its Start, then keeps teleporting it to the hand aimed at the crosshair. In
	/// multiplayer it links the remote grab pose, waits out the raise time, spends a round, fires
	/// with ShootRPC, applies self-damage and holds the pose. Any failed CanFire or placement ends
	/// it early; a missing round ends it without firing.
	/// </summary>
	private IEnumerator ShotSequence() {
		PlayerAvatar shooter = PlayerAvatar.instance;
		posingGrabber = PhysGrabber.instance;
		Camera aimCamera = (Camera)grabCamera.GetValue(posingGrabber);
		posingArm = shooter.playerAvatarVisuals ? shooter.playerAvatarVisuals.GetComponentInChildren<PlayerAvatarRightArm>(true) : null;
		if (!posingArm || !posingArm.grabberTransform || !posingArm.rightArmParentTransform) {
			throw new InvalidOperationException("Right-hand transforms are unavailable. Shot canceled.");
		}
		shotShooter = shooter;
		// The raise time comes from ArmRaiseSeconds and the arm's pose speed through
		// ArmPoseTiming.RaiseDuration.
		float raiseSeconds = ArmPoseTiming.RaiseDuration(poseLeadSeconds.Value, posingArm.poseSpeed);
		float holdSeconds = poseSeconds.Value;
		posingArm.GrabberPoseOverride(0.25f);
		Vector3 parked = (Vector3)disabledPosition.GetValue(AssetManager.instance);
		temporaryGun = REPOLib.Modules.NetworkPrefabs.SpawnNetworkPrefab(shotgunItem.prefab, parked, Quaternion.identity, 0, new object[] { ProxyScale, ProxyScale, ProxyScale });
		temporaryGunDestroyAt = 0f;
		if (!temporaryGun) {
			throw new InvalidOperationException("The temporary vanilla shotgun did not spawn.");
		}
		temporaryGun.transform.localScale = Vector3.one * ProxyScale;
		ItemGun gun = temporaryGun.GetComponent<ItemGun>();
		PhysGrabObject phys = temporaryGun.GetComponent<PhysGrabObject>();
		Rigidbody body = temporaryGun.GetComponent<Rigidbody>();
		if (!gun || !phys || !body) {
			throw new InvalidOperationException("Shotgun components are missing.");
		}
		ItemAttributes attributes = temporaryGun.GetComponent<ItemAttributes>();
		if (attributes) {
			attributes.enabled = false;
		}
		phys.enabled = false;
		Transform muzzleFlash = gun.muzzleFlashPrefab ? gun.muzzleFlashPrefab.transform : null;
		// Every renderer except those under the muzzle flash is hidden, so only the flash shows
		// from the tiny gun.
		foreach (Renderer renderer in temporaryGun.GetComponentsInChildren<Renderer>(true)) {
			if (!muzzleFlash || !renderer.transform.IsChildOf(muzzleFlash)) {
				renderer.enabled = false;
			}
		}
		foreach (Collider collider in temporaryGun.GetComponentsInChildren<Collider>(true)) {
			collider.enabled = false;
		}
		body.useGravity = false;
		body.detectCollisions = false;
		body.isKinematic = true;
		// Records the shooter as the gun's last grabber, attributing the shot to that player.
		lastGrabber.SetValue(phys, shooter);
		float readyAt = Time.unscaledTime + warmupSeconds.Value;
		float timeoutAt = readyAt + 5f;
		// Waits at least SpawnWarmupSeconds and until the gun's private physGrabObject is set; if
		// that takes 5 seconds past the warmup, it throws a timeout.
		do {
			yield return null;
			if (!temporaryGun || !shooter || !CanFire()) {
				yield break;
			}
			posingArm.GrabberPoseOverride(0.25f);
			if (Time.unscaledTime >= timeoutAt) {
				throw new TimeoutException("Vanilla shotgun Start did not finish.");
			}
		} while (Time.unscaledTime < readyAt || gunPhys.GetValue(gun) == null);
		// The ItemGun component is disabled and recoil zeroed before the body is made dynamic, so
		// firing goes only through ShootRPC and does not push the emitter.
		gun.enabled = false;
		gun.gunRecoilForce = 0f;
		body.isKinematic = false;
		ItemBattery battery = temporaryGun.GetComponent<ItemBattery>();
		if (battery) {
			battery.SetBatteryLife(100);
		}
		if (!MoveEmitter(phys, aimCamera)) {
			yield break;
		}
		yield return null;
		if (!temporaryGun || !CanFire()) {
			yield break;
		}
		if (SemiFunc.IsMultiplayer()) {
			int grabberViewId = network.ViewId(posingGrabber.gameObject);
			remotePoseSent = true;
			network.Rpc(temporaryGun, "GrabLinkRPC", true, new object[] { grabberViewId, -1, gun.gunMuzzle.position, Vector3.forward, Vector3.up });
			network.Rpc(posingGrabber.gameObject, "PhysGrabBeamActivateRPC", true, Array.Empty<object>());
		}
		// Accumulates game-time deltas up to the raise duration, re-posing and re-aiming the gun
		// every frame.
		for (float raisedFor = 0f; raisedFor < raiseSeconds; raisedFor += Time.deltaTime) {
			if (!temporaryGun || !posingArm || !CanFire()) {
				yield break;
			}
			posingArm.GrabberPoseOverride(0.25f);
			if (!MoveEmitter(phys, aimCamera)) {
				yield break;
			}
			yield return null;
		}
		yield return new WaitForEndOfFrame();
		if (!temporaryGun || !CanFire() || !MoveEmitter(phys, aimCamera)) {
			yield break;
		}
		posingArm.GrabberPoseOverride(0.25f);
		// The round is spent only at this point, after every earlier cancellation check.
		if (!ammo.TryConsume()) {
			yield break;
		}
		network.Rpc(temporaryGun, "ShootRPC", false, Array.Empty<object>());
		temporaryGunDestroyAt = Time.time + MuzzleEffectSeconds;
		if (selfDamagePerShot.Value > 0) {
			shooter.playerHealth.Hurt(selfDamagePerShot.Value, false, -1, true);
		}
		// Holds the pose for ArmHoldSeconds and re-aims at most every 0.1 unscaled seconds. It
		// stops on role loss, grabbing, death, tumbling or the map tool.
		for (float heldFor = 0f, moveAt = Time.unscaledTime; heldFor < holdSeconds && temporaryGun && shooter && posingGrabber && posingArm; heldFor += Time.deltaTime) {
			if (!RoleEnabled || posingGrabber.grabbed || posingGrabber.grabbedObjectTransform || (bool)avatarDead.GetValue(shooter) || (bool)avatarTumbling.GetValue(shooter)
				|| (shooter.mapToolController && (bool)mapActive.GetValue(shooter.mapToolController))) {
				break;
			}
			posingArm.GrabberPoseOverride(0.25f);
			if (Time.unscaledTime >= moveAt && aimCamera) {
				if (!MoveEmitter(phys, aimCamera)) {
					break;
				}
				moveAt = Time.unscaledTime + 0.1f;
			}
			yield return null;
		}
	}

	/// <summary>
	/// Gives an aim point for the host's own grabber while a remote pose is live: 0.35 units ahead
	/// of the hand along the camera's forward.
	/// </summary>
	internal bool TryObserverAim(PhysGrabber grabber, out Vector3 target) {
		target = default(Vector3);
		if (!isActiveAndEnabled || !RoleEnabled || !remotePoseSent || !temporaryGun || !posingArm || !shotShooter || grabber != posingGrabber || grabber != PhysGrabber.instance
			|| grabber.grabbed || grabber.grabbedObjectTransform || !SemiFunc.IsMasterClientOrSingleplayer()) {
			return false;
		}
		Camera camera = (Camera)grabCamera.GetValue(grabber);
		if (!camera || !posingArm.grabberTransform) {
			return false;
		}
		target = posingArm.grabberTransform.position + camera.transform.forward * 0.35f;
		return ShotGeometry.Finite(target);
	}

	/// <summary>
	/// Teleports the tiny gun so its muzzle sits HandForwardOffset ahead of the right hand and
	/// points at what the screen centre sees. Returns false when the hand or shoulder is not finite
	/// or the hand is over 6 units from the shoulder (36 squared).
	/// </summary>
	private bool MoveEmitter(PhysGrabObject phys, Camera aimCamera) {
		if (!posingArm || !posingArm.grabberTransform || !posingArm.rightArmParentTransform || !aimCamera || !shotShooter) {
			return false;
		}
		Vector3 hand = posingArm.grabberTransform.position;
		Vector3 shoulder = posingArm.rightArmParentTransform.position;
		Vector3 forward = aimCamera.transform.forward;
		if (!ShotGeometry.Finite(hand) || !ShotGeometry.Finite(shoulder) || !ShotGeometry.Finite(forward) || (hand - shoulder).sqrMagnitude > 36f) {
			return PlacementBlocked();
		}
		Vector3 muzzle = ShotGeometry.MuzzlePosition(hand, forward, handForwardOffset.Value);
		int mask = SemiFunc.LayerMaskGetVisionObstruct();
		Ray aimRay = aimCamera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
		if (!ShotGeometry.Finite(aimRay.origin) || !ShotGeometry.Finite(aimRay.direction)) {
			return false;
		}
		// The ray is long enough to cover gun range plus the camera-to-muzzle gap. With no hit,
		// the aim point is range units straight ahead of the muzzle.
		float distance = shotgunTemplate.gunRange + Vector3.Distance(aimRay.origin, muzzle);
		Vector3 aimPoint = muzzle + forward * shotgunTemplate.gunRange;
		if (RaycastWithoutShooter(aimRay.origin, aimRay.direction, out RaycastHit hit, distance, mask | LayerMask.GetMask("Enemy"), QueryTriggerInteraction.UseGlobal)) {
			aimPoint = hit.point;
		}
		Quaternion muzzleRotation = Quaternion.LookRotation(ShotGeometry.FiringDirection(muzzle, forward, aimPoint), aimCamera.transform.up);
		// The template's muzzle rotation relative to its root is removed, so the emitter rotation
		// puts the muzzle itself along muzzleRotation.
		Quaternion localMuzzleRotation = Quaternion.Inverse(shotgunTemplate.transform.rotation) * shotgunTemplate.gunMuzzle.rotation;
		Quaternion emitterRotation = muzzleRotation * Quaternion.Inverse(localMuzzleRotation);
		Vector3 localMuzzle = shotgunTemplate.transform.InverseTransformPoint(shotgunTemplate.gunMuzzle.position);
		// The root is placed so the scaled muzzle lands on the target: a local muzzle at (0, 0,
		// 0.5) becomes an offset of 0.00005 at ProxyScale.
		phys.Teleport(muzzle - emitterRotation * (localMuzzle * ProxyScale), emitterRotation);
		return true;
	}

	private bool PlacementBlocked() {
		if (Time.unscaledTime >= nextPlacementWarning) {
			nextPlacementWarning = Time.unscaledTime + 2f;
			Logger.LogWarning("Right-hand muzzle pose is invalid. Shot canceled; waiting for a valid arm pose.");
		}
		return false;
	}

	/// <summary>
	/// Colliders to skip when aiming: null ones, parts of the temporary gun, and any part of the
	/// shooter found through avatar, controller, visuals or tumble. A collider under another
	/// player's avatar is kept.
	/// </summary>
	private bool IgnoreCollider(Collider collider) {
		if (!collider) {
			return true;
		}
		if (temporaryGun && collider.transform.IsChildOf(temporaryGun.transform)) {
			return true;
		}
		PlayerAvatar avatar = collider.GetComponentInParent<PlayerAvatar>();
		if (avatar) {
			return avatar == shotShooter;
		}
		PlayerController controller = collider.GetComponentInParent<PlayerController>();
		if (controller && controller.playerAvatarScript == shotShooter) {
			return true;
		}
		PlayerAvatarVisuals visuals = collider.GetComponentInParent<PlayerAvatarVisuals>();
		if (visuals && visuals.playerAvatar == shotShooter) {
			return true;
		}
		PlayerTumble tumble = collider.GetComponentInParent<PlayerTumble>();
		return tumble && tumble.playerAvatar == shotShooter;
	}

	/// <summary>
	/// RaycastAll returns hits unsorted, so the nearest hit that is not ignored is picked by hand.
	/// When two hits tie on distance, the later one in the array wins.
	/// </summary>
	internal bool RaycastWithoutShooter(Vector3 origin, Vector3 direction, out RaycastHit hit, float distance, int mask, QueryTriggerInteraction triggers) {
		hit = default(RaycastHit);
		bool found = false;
		float nearest = distance;
		foreach (RaycastHit candidate in Physics.RaycastAll(origin, direction, distance, mask, triggers)) {
			if (!IgnoreCollider(candidate.collider) && !(candidate.distance > nearest)) {
				found = true;
				nearest = candidate.distance;
				hit = candidate;
			}
		}
		return found;
	}

	internal bool OwnsEmitter(ItemGun gun) {
		return enabled && shotShooter && temporaryGun && gun && gun.gameObject == temporaryGun;
	}

	/// <summary>
	/// Adds the shooter to a hurt collider's ignore list, once, for colliders from this plugin's
	/// temporary gun.
	/// </summary>
	internal void ProtectShooter(ItemGun gun, HurtCollider hurt) {
		if (OwnsEmitter(gun) && hurt && !hurt.ignorePlayers.Contains(shotShooter)) {
			hurt.ignorePlayers.Add(shotShooter);
		}
	}

	/// <summary>
	/// True for the smoke carrier, the current temporary gun and any gun still fading.
	/// </summary>
	internal bool OwnsProxy(GameObject target) {
		return target && (target == tumbleSmokeProxy || target == temporaryGun || fadingGuns.Any(gun => gun.Target && gun.Target == target));
	}

	/// <summary>
	/// Tears down a proxy that someone tried to grab. The smoke carrier gets its full cleanup. A
	/// gun is destroyed, or retried in 1 second through fadingGuns when the network destroy fails.
	/// The current temporary gun is also released from shot state.
	/// </summary>
	internal void CancelProxyGrab(GameObject target) {
		if (!OwnsProxy(target)) {
			return;
		}
		if (target == tumbleSmokeProxy) {
			CleanupTumbleSmokeProxy();
			return;
		}
		if (DestroyProxy(target)) {
			fadingGuns.RemoveAll(gun => gun.Target == target);
		} else {
			FadingGun fading = fadingGuns.FirstOrDefault(gun => gun.Target == target);
			if (fading != null) {
				fading.DestroyAt = Time.time + 1f;
			} else {
				fadingGuns.Add(new FadingGun { Target = target, DestroyAt = Time.time + 1f });
			}
		}
		if (temporaryGun == target) {
			temporaryGun = null;
			temporaryGunDestroyAt = 0f;
		}
	}

	/// <summary>
	/// Captures and clears all shot state first, so code running during cleanup sees no active
	/// shot. It then drops the arm override, sends grab and beam release RPCs if a remote pose was
	/// sent and the grabber is free, and finally disposes of the gun. A fired gun whose muzzle time
	/// has not passed is frozen and left to fadingGuns; any other gun is destroyed or retried after
	/// 1 second.
	/// </summary>
	private void CleanupShot(bool keepMuzzleEffects = true) {
		GameObject gun = temporaryGun;
		float destroyAt = temporaryGunDestroyAt;
		PhysGrabber grabber = posingGrabber;
		PlayerAvatarRightArm arm = posingArm;
		bool poseSent = remotePoseSent;
		temporaryGun = null;
		temporaryGunDestroyAt = 0f;
		posingGrabber = null;
		posingArm = null;
		shotShooter = null;
		remotePoseSent = false;
		try {
			if (arm) {
				arm.GrabberPoseOverride(0f);
			}
			if (poseSent && grabber && !grabber.grabbed && !grabber.grabbedObjectTransform && GameManager.instance && SemiFunc.IsMultiplayer() && network.InRoom) {
				network.Rpc(grabber.gameObject, "GrabClimbEndedRPC", true, Array.Empty<object>());
				network.Rpc(grabber.gameObject, "PhysGrabBeamDeactivateRPC", true, Array.Empty<object>());
			}
		} catch (Exception ex) {
			Logger.LogWarning("Temporary grab-pose cleanup failed: " + ex.Message);
		} finally {
			if (gun) {
				if (keepMuzzleEffects && isActiveAndEnabled && RoleEnabled && destroyAt > Time.time) {
					Rigidbody body = gun.GetComponent<Rigidbody>();
					if (body) {
						body.velocity = Vector3.zero;
						body.angularVelocity = Vector3.zero;
						body.isKinematic = true;
					}
					fadingGuns.Add(new FadingGun { Target = gun, DestroyAt = destroyAt });
				} else if (!DestroyProxy(gun)) {
					fadingGuns.Add(new FadingGun { Target = gun, DestroyAt = Time.time + 1f });
				}
			}
		}
	}

	/// <summary>
	/// Walks backwards so RemoveAt keeps the remaining indices valid. Entries whose target is gone,
	/// whose time has passed, or all of them when force is set, are destroyed. A failed destroy is
	/// retried 1 second later.
	/// </summary>
	private void CleanupFadingGuns(bool force) {
		for (int index = fadingGuns.Count - 1; index >= 0; index--) {
			FadingGun fading = fadingGuns[index];
			if (!fading.Target || force || !(Time.time < fading.DestroyAt)) {
				if (!fading.Target || DestroyProxy(fading.Target)) {
					fadingGuns.RemoveAt(index);
				} else {
					fading.DestroyAt = Time.time + 1f;
				}
			}
		}
	}

	/// <summary>
	/// Tries a network destroy first. On failure outside a room, the object is destroyed locally
	/// and counted as done; inside a room it returns false so the caller retries.
	/// </summary>
	private bool DestroyProxy(GameObject gun) {
		if (!gun) {
			return true;
		}
		try {
			network.Destroy(gun);
			return true;
		} catch (Exception ex) {
			Logger.LogError("Temporary network gun cleanup failed: " + ex);
			if (network == null || !network.InRoom) {
				Destroy(gun);
				return true;
			}
			return false;
		}
	}

	/// <summary>
	/// Used when the component is disabled and when the role is switched off. The HUD is only
	/// hidden, and the ammo and death-explosion counters are left as they are, which keeps them
	/// across role switches.
	/// </summary>
	private void StopAndCleanup() {
		CleanupDeathExplosion();
		ResetSmokeTrail();
		CleanupTumbleSmokeProxy();
		ReleaseTumbleBonuses();
		ClearControlDodge();
		StopAllCoroutines();
		HideAmmoHud();
		iconGate.Reset();
		try {
			CleanupIconPrimer();
		} catch (Exception ex) {
			Logger.LogWarning(ex);
		}
		CleanupShot(false);
		CleanupFadingGuns(true);
		busy = false;
	}

	private void OnDisable() {
		StopAndCleanup();
	}

	/// <summary>
	/// Like StopAndCleanup, but it also unregisters the role, destroys the HUD, releases Current
	/// and removes every Harmony patch applied under PluginId.
	/// </summary>
	private void OnDestroy() {
		HostRoleSeries.RoleMenu.Unregister(PluginId);
		CleanupDeathExplosion();
		ResetSmokeTrail();
		CleanupTumbleSmokeProxy();
		ReleaseTumbleBonuses();
		DestroyAmmoHud();
		iconGate.Reset();
		try {
			CleanupIconPrimer();
		} catch (Exception ex) {
			Logger.LogWarning(ex);
		}
		CleanupShot(false);
		CleanupFadingGuns(true);
		if (ReferenceEquals(Current, this)) {
			Current = null;
		}
		harmony?.UnpatchAll(PluginId);
	}

	private bool RoleEnabled {
		get {
			// The modEnabled null check covers a failed Awake, when the entries were never bound.
			return isActiveAndEnabled && modEnabled != null && modEnabled.Value && HostRoleSeries.RoleMenu.IsSelected(PluginId);
		}
	}

	private void RegisterRole() {
		// The role is offered while the component is active and General.Enabled is true.
		// ApplyRole(false) runs the full cleanup on switching away.
		HostRoleSeries.RoleMenu.Register(PluginId, "Veteran Survivor", "Shotgun, emergency dodge and extra jumps. Ammo and stage explosion use are kept when switching.", 0, () => isActiveAndEnabled && modEnabled.Value, ApplyRole);
	}

	private void ApplyRole(bool active) {
		if (!active) {
			StopAndCleanup();
		}
	}

	/// <summary>
	/// Benefits apply only to the local host avatar that UpdateTumbleBonuses has currently bound
	/// with a tumble component.
	/// </summary>
	internal bool TumbleBenefitsFor(PlayerAvatar player) {
		return !bonusFailed && isActiveAndEnabled && RoleEnabled && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && !SemiFunc.MenuLevel()
			&& player && player == PlayerAvatar.instance && bonusPlayer == player && bonusTumble;
	}

	/// <summary>
	/// While the role is active, forces the local avatar's tumble-launch and extra-jump levels to
	/// VeteranUpgradeLevel every frame and caps the remaining extra jumps at that level. It waits
	/// until the tumble is set up and the avatar has spawned. When the avatar, controller or tumble
	/// changes, it restores the old one before binding the new one, which needs a non-empty Steam
	/// ID. Any exception turns the bonuses off for good.
	/// </summary>
	private void UpdateTumbleBonuses() {
		if (bonusFailed) {
			return;
		}
		try {
			PlayerAvatar player = PlayerAvatar.instance;
			PlayerController controller = PlayerController.instance;
			if (!isActiveAndEnabled || !RoleEnabled || !GameManager.instance || !SemiFunc.IsMasterClientOrSingleplayer() || SemiFunc.MenuLevel() || !StatsManager.instance || !player || !controller || controller.playerAvatarScript != player) {
				ReleaseTumbleBonuses();
				return;
			}
			PlayerTumble tumble = bonusAvatarTumble.GetValue(player) as PlayerTumble;
			if (!tumble || !(bool)bonusTumbleReady.GetValue(tumble) || !(bool)avatarSpawned.GetValue(player)) {
				return;
			}
			if (bonusPlayer != player || bonusController != controller || bonusTumble != tumble) {
				ReleaseTumbleBonuses();
				bonusSteamId = SemiFunc.PlayerGetSteamID(player);
				if (string.IsNullOrEmpty(bonusSteamId)) {
					return;
				}
				bonusPlayer = player;
				bonusController = controller;
				bonusTumble = tumble;
			}
			bonusLaunch.SetValue(tumble, TumbleEffectRules.VeteranUpgradeLevel);
			bonusJump.SetValue(controller, TumbleEffectRules.VeteranUpgradeLevel);
			// Remaining jumps are only lowered: with 3 left and a level of 1, 1 remains.
			bonusJumpRemaining.SetValue(controller, Math.Min((int)bonusJumpRemaining.GetValue(controller), TumbleEffectRules.VeteranUpgradeLevel));
		} catch (Exception ex) {
			bonusFailed = true;
			Logger.LogError("Initial tumble/jump bonus unavailable: " + ex);
			ReleaseTumbleBonuses();
		}
	}

	/// <summary>
	/// Puts back the purchased levels from StatsManager for the bound Steam ID, or 0 when the ID
	/// has no entry, but only while the bound avatar is still the local host's. The binding is
	/// cleared in every case.
	/// </summary>
	private void ReleaseTumbleBonuses() {
		try {
			if (bonusPlayer && bonusPlayer == PlayerAvatar.instance && StatsManager.instance && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer() && !string.IsNullOrEmpty(bonusSteamId)) {
				StatsManager.instance.playerUpgradeLaunch.TryGetValue(bonusSteamId, out int launchLevel);
				StatsManager.instance.playerUpgradeExtraJump.TryGetValue(bonusSteamId, out int jumpLevel);
				if (bonusTumble) {
					bonusLaunch.SetValue(bonusTumble, Math.Max(0, launchLevel));
				}
				if (bonusController) {
					bonusJump.SetValue(bonusController, Math.Max(0, jumpLevel));
					bonusJumpRemaining.SetValue(bonusController, Math.Min((int)bonusJumpRemaining.GetValue(bonusController), Math.Max(0, jumpLevel)));
				}
			}
		} catch (Exception ex) {
			Logger.LogWarning("Could not restore purchased tumble/jump levels: " + ex);
		} finally {
			bonusPlayer = null;
			bonusController = null;
			bonusTumble = null;
			bonusSteamId = null;
		}
	}

	internal void EnforceVeteranUpgradeCap(PlayerAvatar player) {
		if (player && player == PlayerAvatar.instance) {
			UpdateTumbleBonuses();
		}
	}

	/// <summary>
	/// Tells patched visual code whether these visuals are inside an open launch scope.
	/// </summary>
	internal bool SuppressPowerup(PlayerAvatarVisuals visuals) {
		return visuals && visuals == suppressedLaunchVisual;
	}

	/// <summary>
	/// Returns the previous scope so that nested scopes can be closed in reverse order: opening A
	/// then B, closing B restores A.
	/// </summary>
	internal PlayerAvatarVisuals BeginLaunchVisualScope(PlayerAvatar player) {
		PlayerAvatarVisuals previous = suppressedLaunchVisual;
		suppressedLaunchVisual = player.playerAvatarVisuals;
		return previous;
	}

	internal void EndLaunchVisualScope(PlayerAvatarVisuals old) {
		suppressedLaunchVisual = old;
	}

	private void ResetSmokeTrail() {
		smokeTrail.Reset();
		smokeTrailPlayer = null;
		smokeTrailStage = null;
	}

	/// <summary>
	/// Emits follow-up smoke clusters behind the player from EmitTumbleBreakSmoke. The trail stops
	/// if the player loses the benefits, dies, is disabled or the stage changes.
	/// SmokeTrailRules.Tick gets time and squared distance moved since the last cluster, and
	/// returns a phase or a negative value when nothing is due.
	/// </summary>
	private void UpdateSmokeTrail() {
		if (!smokeTrail.Active) {
			return;
		}
		if (!smokeTrailPlayer || !TumbleBenefitsFor(smokeTrailPlayer) || smokeTrailStage != (object)LevelGenerator.Instance || (bool)avatarDead.GetValue(smokeTrailPlayer) || (bool)avatarDisabled.GetValue(smokeTrailPlayer)) {
			ResetSmokeTrail();
			return;
		}
		if (Time.timeScale <= 0f) {
			return;
		}
		Vector3 position = smokeTrailPlayer.transform.position + Vector3.up * 0.3f;
		int phase = smokeTrail.Tick(Time.timeAsDouble, (position - smokeTrailPosition).sqrMagnitude);
		if (phase < 0) {
			return;
		}
		EmitSmokeCluster(position, phase);
		smokeTrailPosition = position;
	}

	/// <summary>
	/// Keeps one hidden smoke carrier per stage and room while tumble benefits apply. The carrier
	/// is spawned from SmokeProxyRules.ResourcePath only if its break smoke is enabled and it holds
	/// only allowed scripts. It is ready 0.75 seconds after spawn or a roster change, once
	/// DollarValueSetRPC(0) has been sent. A failure waits 10 seconds before retrying.
	/// </summary>
	private void UpdateTumbleSmokeProxy() {
		if (!TumbleBenefitsFor(PlayerAvatar.instance) || !LevelGenerator.Instance || !LevelGenerator.Instance.Generated) {
			CleanupTumbleSmokeProxy();
			return;
		}
		try {
			object room = SemiFunc.IsMultiplayer() ? network.Room : RunManager.instance;
			if (tumbleSmokeStage != (object)LevelGenerator.Instance || tumbleSmokeRoom != room) {
				CleanupTumbleSmokeProxy();
				tumbleSmokeStage = LevelGenerator.Instance;
				tumbleSmokeRoom = room;
			}
			if (!tumbleSmokeProxy) {
				if (Time.unscaledTime < tumbleSmokeRetryAt) {
					return;
				}
				tumbleSmokeRetryAt = Time.unscaledTime + 3f;
				GameObject carrierPrefab = Resources.Load<GameObject>(SmokeProxyRules.ResourcePath);
				if (!carrierPrefab) {
					throw new MissingMemberException("Smoke carrier resource missing: " + SmokeProxyRules.ResourcePath);
				}
				PrefabRef carrierRef = new PrefabRef();
				carrierRef.SetPrefab(carrierPrefab, SmokeProxyRules.ResourcePath);
				PhysGrabObjectImpactDetector template = carrierPrefab.GetComponent<PhysGrabObjectImpactDetector>();
				// Without an enabled break-smoke emitter the carrier's BreakRPC would show nothing
				// to guests.
				if (!template || template.particleDisable || template.particleBreakSmokeDisable) {
					throw new InvalidOperationException("Smoke proxy prefab has no enabled break-smoke emitter.");
				}
				string[] unsupported = carrierPrefab.GetComponentsInChildren<MonoBehaviour>(true)
					.Select(script => script ? script.GetType().Name : "<missing script>")
					.Where(name => !SmokeProxyRules.Allows(name))
					.Distinct()
					.ToArray();
				if (unsupported.Length != 0) {
					throw new InvalidOperationException("Unsupported smoke proxy scripts: " + string.Join(", ", unsupported));
				}
				Vector3 parked = (Vector3)disabledPosition.GetValue(AssetManager.instance);
				tumbleSmokeProxy = REPOLib.Modules.NetworkPrefabs.SpawnNetworkPrefab(carrierRef, parked, Quaternion.identity, 0, new object[] { ProxyScale, ProxyScale, ProxyScale });
				if (!tumbleSmokeProxy) {
					throw new InvalidOperationException("Smoke proxy spawn failed.");
				}
				tumbleSmokeProxy.transform.localScale = Vector3.one * ProxyScale;
				// The valuable, grab, render and collider parts are disabled so the carrier
				// behaves as an invisible smoke emitter only.
				tumbleSmokeProxy.GetComponent<ValuableObject>().enabled = false;
				tumbleSmokePhys = tumbleSmokeProxy.GetComponent<PhysGrabObject>();
				tumbleSmokePhys.enabled = false;
				Rigidbody body = tumbleSmokeProxy.GetComponent<Rigidbody>();
				body.isKinematic = true;
				body.useGravity = false;
				body.detectCollisions = false;
				foreach (MeshRenderer renderer in tumbleSmokeProxy.GetComponentsInChildren<MeshRenderer>(true)) {
					renderer.enabled = false;
				}
				foreach (Collider collider in tumbleSmokeProxy.GetComponentsInChildren<Collider>(true)) {
					collider.enabled = false;
				}
				tumbleSmokeDetector = tumbleSmokeProxy.GetComponent<PhysGrabObjectImpactDetector>();
				tumbleSmokeValueInitialized = false;
				tumbleSmokeReadyAt = Time.unscaledTime + 0.75f;
				Logger.LogInfo("[TumbleSmoke] Carrier spawned from " + SmokeProxyRules.ResourcePath + "; view=" + network.ViewId(tumbleSmokeProxy));
			}
			string roster = SemiFunc.IsMultiplayer() ? network.Roster(out _) : "solo";
			if (roster != tumbleSmokeRoster) {
				tumbleSmokeRoster = roster;
				tumbleSmokeReadyAt = Time.unscaledTime + 0.75f;
				tumbleSmokeValueInitialized = false;
			}
			if (Time.unscaledTime >= tumbleSmokeReadyAt && tumbleSmokeDetector && tumbleSmokeDetector.particles && !tumbleSmokeValueInitialized) {
				network.Rpc(tumbleSmokeProxy, "DollarValueSetRPC", false, new object[] { 0f });
				tumbleSmokeValueInitialized = true;
				Logger.LogInfo("[TumbleSmoke] Network smoke carrier ready; view=" + network.ViewId(tumbleSmokeProxy));
			}
		} catch (Exception ex) {
			CleanupTumbleSmokeProxy();
			tumbleSmokeRetryAt = Time.unscaledTime + 10f;
			Logger.LogWarning("Tumble smoke could not be prepared: " + ex);
		}
	}

	/// <summary>
	/// Host-side smoke that does not go through the network. The instance is removed after 3
	/// seconds, and renderers are forced on before ImpactSmoke plays.
	/// </summary>
	private void EmitLocalTumbleSmoke(Vector3 position) {
		if (!localSmokePrefab) {
			localSmokePrefab = Resources.Load<GameObject>("Phys Object Particles");
		}
		if (!localSmokePrefab) {
			throw new MissingMemberException("Phys Object Particles resource missing.");
		}
		GameObject smoke = Instantiate(localSmokePrefab, position, Quaternion.identity);
		Destroy(smoke, 3f);
		smoke.transform.localScale = Vector3.one;
		smoke.SetActive(true);
		PhysObjectParticles particles = smoke.GetComponent<PhysObjectParticles>();
		if (!particles) {
			throw new MissingComponentException("PhysObjectParticles component missing.");
		}
		foreach (Renderer renderer in smoke.GetComponentsInChildren<Renderer>(true)) {
			renderer.enabled = true;
		}
		particles.ImpactSmoke(5, position, 0.7f);
	}

	/// <summary>
	/// Returns the carrier's impact detector only when it is spawned, has particles, has received
	/// its value RPC and has passed the ready time; otherwise null.
	/// </summary>
	private PhysGrabObjectImpactDetector GetReadySmokeCarrier() {
		if (tumbleSmokeProxy && tumbleSmokeDetector && tumbleSmokeDetector.particles && tumbleSmokeValueInitialized && Time.unscaledTime >= tumbleSmokeReadyAt) {
			return tumbleSmokeDetector;
		}
		return null;
	}

	private void SmokeWarning(string message) {
		if (Time.unscaledTime < smokeDiagnosticAt) {
			return;
		}
		smokeDiagnosticAt = Time.unscaledTime + 10f;
		Logger.LogWarning("[TumbleSmoke] " + message);
	}

	/// <summary>
	/// Plays a smoke cluster at the player for dodges, launches and extra jumps. Any trail already
	/// running is reset first. With follow set, a trail starts tracking this player; dodges pass
	/// false, so they get one cluster only.
	/// </summary>
	internal void EmitTumbleBreakSmoke(PlayerAvatar player, bool follow = true) {
		if (!TumbleBenefitsFor(player)) {
			return;
		}
		Vector3 position = player.transform.position + Vector3.up * 0.3f;
		if (!ShotGeometry.Finite(position)) {
			return;
		}
		if (!smokeHookLogged) {
			smokeHookLogged = true;
			Logger.LogInfo("[TumbleSmoke] Dodge/launch/extra-jump smoke hook reached.");
		}
		ResetSmokeTrail();
		if (follow) {
			smokeTrailPlayer = player;
			smokeTrailStage = LevelGenerator.Instance;
			smokeTrailPosition = position;
			smokeTrail.Begin(Time.timeAsDouble);
		}
		EmitSmokeCluster(position, 0);
	}

	/// <summary>
	/// Spreads the phase's burst count evenly on a circle of the phase's radius. With a count of 4,
	/// points fall at 0, 90, 180 and 270 degrees.
	/// </summary>
	private void EmitSmokeCluster(Vector3 position, int phase) {
		int count = SmokeTrailRules.BurstCount(phase);
		float spread = SmokeTrailRules.Spread(phase);
		for (int index = 0; index < count; index++) {
			float angle = 6.2831855f * index / count;
			Vector3 offset = new Vector3(Mathf.Cos(angle) * spread, 0f, Mathf.Sin(angle) * spread);
			EmitSmokeAt(position + offset);
		}
	}

	/// <summary>
	/// Local particles play first and do not depend on the network. In multiplayer the ready
	/// carrier is parked off-map and sent BreakRPC at the smoke position, so guests see smoke
	/// without the carrier moving there.
	/// </summary>
	private void EmitSmokeAt(Vector3 position) {
		if (!ShotGeometry.Finite(position)) {
			return;
		}
		try {
			EmitLocalTumbleSmoke(position);
		} catch (Exception ex) {
			SmokeWarning("Local particle playback failed: " + ex);
		}
		if (!SemiFunc.IsMultiplayer()) {
			return;
		}
		try {
			if (network == null || !network.InRoom) {
				return;
			}
			PhysGrabObjectImpactDetector carrier = GetReadySmokeCarrier();
			if (!carrier) {
				SmokeWarning("Local smoke emitted; dedicated smoke carrier is not ready; guest smoke skipped.");
				return;
			}
			Vector3 parked = (Vector3)disabledPosition.GetValue(AssetManager.instance);
			if (!ShotGeometry.Finite(parked)) {
				return;
			}
			network.Rpc(carrier.gameObject, "SetPositionRPC", true, new object[] { parked, Quaternion.identity });
			network.Rpc(carrier.gameObject, "BreakRPC", true, new object[] { 0f, position, -1, false });
			if (!smokeSentLogged) {
				smokeSentLogged = true;
				Logger.LogInfo("[TumbleSmoke] Guest smoke RPCs sent with carrier parked off-map; view=" + network.ViewId(carrier.gameObject) + ". This records sending, not guest rendering acknowledgement.");
			}
		} catch (Exception ex) {
			SmokeWarning("Guest smoke RPC failed: " + ex);
		}
	}

	/// <summary>
	/// If the network destroy throws, the references are kept so a later call retries destroying
	/// the same carrier.
	/// </summary>
	private void CleanupTumbleSmokeProxy() {
		if (tumbleSmokeProxy) {
			try {
				network?.Destroy(tumbleSmokeProxy);
			} catch (Exception ex) {
				Logger.LogWarning("Smoke proxy cleanup failed: " + ex);
				return;
			}
		}
		tumbleSmokeProxy = null;
		tumbleSmokePhys = null;
		tumbleSmokeDetector = null;
		tumbleSmokeStage = null;
		tumbleSmokeRoom = null;
		tumbleSmokeRoster = null;
		tumbleSmokeValueInitialized = false;
		smokeSentLogged = false;
	}

	internal void PlayVeteranExtraJumpSound(PlayerAvatar player) {
		try {
			if (player && player.extraJumpSound != null) {
				player.extraJumpSound.Play(player.transform.position, 1f, 1f, 1f, 1f);
			}
		} catch (Exception ex) {
			Logger.LogWarning("Extra jump sound could not be played: " + ex.GetBaseException().Message);
		}
	}

	/// <summary>
	/// Builds a PhotonMessageInfo for the local player with timestamp 0 and the given view, through
	/// reflection on PhotonNetwork.LocalPlayer and the struct's constructor.
	/// </summary>
	internal PhotonMessageInfo LocalPhotonInfo(PhotonView view) {
		object localPlayer = Type.GetType("Photon.Pun.PhotonNetwork, PhotonUnityNetworking", true).GetProperty("LocalPlayer", BindingFlags.Public | BindingFlags.Static).GetValue(null);
		return (PhotonMessageInfo)Activator.CreateInstance(typeof(PhotonMessageInfo), new object[] { localPlayer, 0, view });
	}

	internal void SendTumbleObservers(GameObject obj, string name, object[] args) {
		network.Rpc(obj, name, true, args);
	}

	/// <summary>
	/// ValueCostPerRound is limited to 1 to 1,000,000. A one-time marker changes a stored 2000 to
	/// 1000 once; a value set to 2000 later is kept.
	/// </summary>
	private void BindReloadSettings() {
		reloadValueCost = Config.Bind("ValuableReload", "ValueCostPerRound", 1000, new ConfigDescription("Valuable dollar value consumed per restored shotgun round. Requires at least this value. First round immediately; subsequent rounds every 4 seconds.", new AcceptableValueRange<int>(1, 1000000)));
		ConfigEntry<bool> priceMigrated = Config.Bind("Migration", "ReloadPrice1000Applied", false, "Internal: migrate the previous standard reload price once.");
		if (!priceMigrated.Value) {
			if (reloadValueCost.Value == 2000) {
				reloadValueCost.Value = 1000;
			}
			priceMigrated.Value = true;
		}
	}

	/// <summary>
	/// Plays the valuable's light break effect locally and sends it to guests. The first failure
	/// turns the visuals off but leaves reloading on.
	/// </summary>
	private void PlayReloadBreakEffect(PhysGrabObjectImpactDetector detector, Vector3 position) {
		if (reloadEffectFailed) {
			return;
		}
		try {
			int breakLevel = (int)reloadBreakLevel.GetValue(detector);
			detector.BreakEffect(breakLevel, position);
			network.Rpc(detector.gameObject, "BreakRPC", true, new object[] { 0f, position, breakLevel, false });
		} catch (Exception ex) {
			reloadEffectFailed = true;
			Logger.LogWarning("Valuable reload visuals unavailable; ammo fabrication remains active: " + ex);
		}
	}

	/// <summary>
	/// Condenses the expression inputs into the state that ReloadRules.ExpressionState reads. In
	/// hold mode only Expression3 matters. In toggle mode it passes whether toggle index 3 is
	/// active, how many toggles are pending, and whether the only pending one is index 3.
	/// </summary>
	private int ReloadExpressionState(PlayerAvatar player) {
		InputManager input = InputManager.instance;
		if (!input || !player.playerExpression) {
			return 0;
		}
		if (!input.InputToggleGet(InputKey.Expression1)) {
			return ReloadRules.ExpressionState(false, input.KeyHold(InputKey.Expression3), false, 0, false);
		}
		List<PlayerExpression.ToggleExpressionInput> toggles = (List<PlayerExpression.ToggleExpressionInput>)reloadToggleList.GetValue(player.playerExpression);
		List<PlayerExpression.ToggleExpressionInput> pending = (List<PlayerExpression.ToggleExpressionInput>)reloadTogglePending.GetValue(player.playerExpression);
		bool active = false;
		foreach (PlayerExpression.ToggleExpressionInput toggle in toggles) {
			if (toggle.index == 3) {
				active = toggle.active;
				break;
			}
		}
		return ReloadRules.ExpressionState(true, false, active, pending.Count, pending.Count == 1 && pending[0].index == 3);
	}

	/// <summary>
	/// Turns a held valuable's dollar value into shotgun rounds. Gameplay and expression checks
	/// must pass, and the valuable must be grabbed by the local grabber with its value set.
	/// reloadRules.Tick then decides from value, ammo, time and cost whether a round is due.
	/// HealLogic debits the cost, the debit is verified, one round is restored, and the debit is
	/// sent to peers through HealRPC.
	/// </summary>
	private void UpdateValuableReload() {
		if (reloadFailed) {
			return;
		}
		try {
			PlayerAvatar player = PlayerAvatar.instance;
			if (!RoleEnabled || HostRoleSeries.RoleMenu.InputBlocked || !GameManager.instance || !RunManager.instance || !SemiFunc.IsMasterClientOrSingleplayer() || SemiFunc.MenuLevel() || !SemiFunc.RunIsLevel()
				|| LevelGenerator.Instance is null || !LevelGenerator.Instance.Generated || !GameDirector.instance || GameDirector.instance.DisableInput || GameDirector.instance.currentState != GameDirector.gameState.Main
				|| Time.timeScale <= 0f || !player || (bool)avatarDead.GetValue(player) || (bool)avatarDisabled.GetValue(player) || !(bool)avatarSpawned.GetValue(player)
				|| (MenuManager.instance && (int)menuState.GetValue(MenuManager.instance) == 0) || (ChatManager.instance && (bool)chatActive.GetValue(ChatManager.instance))) {
				reloadRules.Reset();
				return;
			}
			object session = SemiFunc.IsMultiplayer() ? network?.Room : RunManager.instance;
			// A new room, run or stage resets the reload timing.
			if (reloadSession != session || reloadStage != (object)LevelGenerator.Instance) {
				reloadRules.Reset();
				reloadSession = session;
				reloadStage = LevelGenerator.Instance;
			}
			if (!reloadRules.ObserveExpression(ReloadExpressionState(player))) {
				return;
			}
			PhysGrabber grabber = player.physGrabber;
			PhysGrabObject held = grabber && grabber.grabbed ? reloadHeld.GetValue(grabber) as PhysGrabObject : null;
			PhysGrabObjectImpactDetector detector = held ? held.GetComponent<PhysGrabObjectImpactDetector>() : null;
			ValuableObject valuable = detector ? reloadValuable.GetValue(detector) as ValuableObject : null;
			// In multiplayer the valuable needs a valid network view, so the HealRPC can reach
			// guests.
			if (!held || !held.gameObject.activeInHierarchy || held.playerGrabbing == null || !held.playerGrabbing.Contains(grabber) || !valuable || !(bool)reloadReady.GetValue(valuable) || !ShotGeometry.Finite(held.centerPoint)
				|| (SemiFunc.IsMultiplayer() && (network == null || !network.InRoom || network.ViewId(detector.gameObject) <= 0))) {
				return;
			}
			float valueBefore = (float)reloadValue.GetValue(valuable);
			int cost = reloadValueCost.Value;
			if (!reloadRules.Tick(valuable, valueBefore, ammo.Remaining, Time.timeAsDouble, cost)) {
				return;
			}
			reloadLogic.Invoke(detector, new object[] { -(float)cost, held.centerPoint });
			float valueAfter = (float)reloadValue.GetValue(valuable);
			// The debit must match the cost within 0.1: a value of 3500 with a cost of 1000 must
			// read 2500 afterwards. Anything else throws and turns reloading off.
			if (Math.Abs(valueBefore - valueAfter - cost) > 0.1f) {
				throw new InvalidOperationException("Unexpected valuable debit; reload stopped.");
			}
			ammo.RestoreOne();
			network.Rpc(detector.gameObject, "HealRPC", true, new object[] { -(float)cost, held.centerPoint });
			PlayReloadBreakEffect(detector, held.centerPoint);
		} catch (Exception ex) {
			reloadFailed = true;
			reloadRules.Reset();
			Logger.LogError("Valuable reload disabled after an uncertain transaction: " + ex);
		}
	}

	/// <summary>
	/// A temporary gun or proxy waiting to be destroyed at DestroyAt (Time.time) by
	/// CleanupFadingGuns.
	/// </summary>
	private sealed class FadingGun {
		internal GameObject Target;
		internal float DestroyAt;
	}
}
}
