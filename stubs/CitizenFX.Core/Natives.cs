// Stand-in for FiveM's native functions (CitizenFX.Core.Native.API, not the real ones): each reads or writes
// the small world in CitizenFX.Core.Stub.Host, under the names and signatures that the resource calls.
using System;
using System.Collections.Generic;
using System.Linq;
using CitizenFX.Core.Stub;

namespace CitizenFX.Core.Native
{
    public static class API
    {
        static readonly string[] bones = { "", "windscreen", "door_dside_f", "door_pside_f", "door_dside_r", "door_pside_r", "boot" };
        static readonly Vector3[] boneOffsets = { new Vector3(), new Vector3(0, 0.6f, 0.9f), new Vector3(-1f, 0.5f, 0), new Vector3(1f, 0.5f, 0), new Vector3(-1f, -0.6f, 0), new Vector3(1f, -0.6f, 0), new Vector3(0, -2.5f, 0) };

        static EntityData E(int handle) => Host.Entity(handle);
        static PlayerData P(int index) => Host.Players.FirstOrDefault(p => p.Index == index);

        // Jenkins one-at-a-time over the lower-case name, as the game hashes its names.
        public static int GetHashKey(string name)
        {
            uint h = 0;
            foreach (char c in name.ToLowerInvariant()) { h += c; h += h << 10; h ^= h >> 6; }
            h += h << 3; h ^= h >> 11; h += h << 15;
            return (int)h;
        }

        public static int GetGameTimer() => Host.Now;
        public static int GetRandomIntInRange(int min, int max) => Host.Random.Next(min, max);
        public static string GetCurrentResourceName() => Host.Resource;
        public static string GetResourceState(string resource) => Host.ResourceStates.TryGetValue(resource, out var s) ? s : "missing";
        public static string LoadResourceFile(string resource, string file) => Host.ReadFile(resource, file);

        // players
        public static int PlayerId() => Host.LocalPlayer;
        public static int PlayerPedId() => P(Host.LocalPlayer).Ped;
        public static int GetPlayerPed(int player) => P(player)?.Ped ?? 0;
        public static int GetPlayerFromServerId(int serverId) => Host.Players.FirstOrDefault(p => p.ServerId == serverId)?.Index ?? -1;
        public static int GetPlayerServerId(int player) => P(player)?.ServerId ?? 0;
        public static bool NetworkIsPlayerActive(int player) => P(player)?.Active ?? false;
        public static int NetworkGetPlayerIndexFromPed(int ped) => Host.Players.FirstOrDefault(p => p.Ped == ped)?.Index ?? -1;

        // entities
        public static bool DoesEntityExist(int entity) => E(entity) != null;
        public static Vector3 GetEntityCoords(int entity, bool alive) => E(entity)?.Position ?? Vector3.Zero;
        public static void SetEntityCoords(int entity, float x, float y, float z, bool a, bool b, bool c, bool d) { if (E(entity) != null) E(entity).Position = new Vector3(x, y, z); }
        public static bool IsEntityDead(int entity) => E(entity) != null && E(entity).Health <= 0;
        public static void FreezeEntityPosition(int entity, bool frozen) { if (E(entity) != null) E(entity).Frozen = frozen; }
        /// <summary>
        /// Unlike the game, where a handle with no entity is simply ignored, this stub throws a
        /// NullReferenceException here; the same holds for the other setters below that have no
        /// null check.
        /// </summary>
        public static void SetEntityAlpha(int entity, int alpha, int skin) => E(entity).Alpha = alpha;
        public static void SetEntityCollision(int entity, bool collision, bool physics) => E(entity).Collision = collision;
        public static void SetEntityHealth(int entity, int health) => E(entity).Health = health;
        public static void SetEntityCanBeDamaged(int entity, bool toggle) { }
        public static void SetEntityAsMissionEntity(int entity, bool a, bool b) { }
        /// <summary>
        /// Rotates the offset by the heading alone, so pitch and roll are ignored, whereas the
        /// game's native uses the entity's full rotation.
        /// </summary>
        public static Vector3 GetOffsetFromEntityInWorldCoords(int entity, float x, float y, float z)
        {
            var e = E(entity);
            if (e == null) return new Vector3(x, y, z);
            double h = e.Heading * Math.PI / 180, c = Math.Cos(h), s = Math.Sin(h);
            return new Vector3(e.Position.X + (float)(x * c - y * s), e.Position.Y + (float)(x * s + y * c), e.Position.Z + z);
        }
        public static Vector3 GetOffsetFromEntityGivenWorldCoords(int entity, float x, float y, float z)
        {
            var e = E(entity);
            double h = e.Heading * Math.PI / 180, c = Math.Cos(h), s = Math.Sin(h), dx = x - e.Position.X, dy = y - e.Position.Y;
            return new Vector3((float)(dx * c + dy * s), (float)(-dx * s + dy * c), z - e.Position.Z);
        }
        /// <summary>
        /// Moves the entity once to the offset and records the target, ignoring the rotation
        /// arguments; unlike the game, the entity does not follow its parent afterwards.
        /// </summary>
        public static void AttachEntityToEntity(int entity, int target, int bone, float x, float y, float z, float rx, float ry, float rz, bool p9, bool soft, bool collision, bool isPed, int vertex, bool fixedRot)
        {
            var b = E(target).Kind == "vehicle" && bone > 0 && bone < bones.Length ? boneOffsets[bone] : new Vector3();
            E(entity).AttachedTo = target;
            E(entity).Position = GetOffsetFromEntityInWorldCoords(target, b.X + x, b.Y + y, b.Z + z);
        }
        public static void DetachEntity(int entity, bool p1, bool collision) { if (E(entity) != null) E(entity).AttachedTo = 0; }
        public static int CreateObject(int model, float x, float y, float z, bool network, bool mission, bool door) => Host.Create("object", (uint)model, new Vector3(x, y, z)).Handle;
        public static int CreateWeaponObject(uint weapon, int ammo, float x, float y, float z, bool showModel, float scale, int model) => Host.Create("object", weapon, new Vector3(x, y, z)).Handle;
        // A networked entity that another client owns is not deleted.
        public static void DeleteEntity(ref int entity) { if (NetworkHasControlOfEntity(entity)) Host.Entities.Remove(entity); entity = 0; }
        public static void DeleteObject(ref int entity) => DeleteEntity(ref entity);
        public static int GetClosestObjectOfType(float x, float y, float z, float radius, uint model, bool mission, bool p6, bool p7)
        {
            var at = new Vector3(x, y, z);
            return Host.Entities.Values.Where(e => e.Kind == "object" && e.Model == model && e.Position.DistanceTo(at) <= radius)
                .OrderBy(e => e.Position.DistanceTo(at)).FirstOrDefault()?.Handle ?? 0;
        }
        public static int[] GetGamePool(string pool) => Host.Entities.Values.Where(e => pool == "CVehicle" ? e.Kind == "vehicle" : pool == "CPed" ? e.Kind == "ped" : e.Kind == "object").Select(e => e.Handle).ToArray();
        /// <summary>
        /// Ignores the entity: only the names in bones are known and any other name gives -1,
        /// whereas the game looks the bone up in the entity's own model.
        /// </summary>
        public static int GetEntityBoneIndexByName(int entity, string bone) => Array.IndexOf(bones, bone);
        public static Vector3 GetWorldPositionOfEntityBone(int entity, int bone) { var o = boneOffsets[Math.Max(bone, 0)]; return GetOffsetFromEntityInWorldCoords(entity, o.X, o.Y, o.Z); }
        /// <summary>
        /// Returns the bone id unchanged, whereas the game converts a ped bone id into an index in
        /// the ped's skeleton.
        /// </summary>
        public static int GetPedBoneIndex(int ped, int bone) => bone;
        /// <summary>
        /// Gives the same fixed box for every model, whereas the game gives each model's own
        /// dimensions.
        /// </summary>
        public static void GetModelDimensions(uint model, ref Vector3 min, ref Vector3 max) { min = new Vector3(-1f, -2.5f, -0.8f); max = new Vector3(1f, 2.5f, 1f); }
        public static int GetEntityFromStateBagName(string bag) => bag.StartsWith("entity:") ? NetworkGetEntityFromNetworkId(int.Parse(bag.Substring(7))) : 0;

        // network ids and owners
        public static int NetworkGetNetworkIdFromEntity(int entity) => E(entity)?.NetId ?? 0;
        public static int NetworkGetEntityFromNetworkId(int netId) => Host.Entities.Values.FirstOrDefault(e => e.NetId == netId)?.Handle ?? 0;
        public static int NetToPed(int netId) => NetworkGetEntityFromNetworkId(netId);
        public static int NetToVeh(int netId) => NetworkGetEntityFromNetworkId(netId);
        public static int VehToNet(int vehicle) => NetworkGetNetworkIdFromEntity(vehicle);
        public static int ObjToNet(int entity) => NetworkGetNetworkIdFromEntity(entity);
        public static int NetworkGetEntityOwner(int entity) => E(entity)?.Owner ?? -1;
        public static bool GetVehicleOwner(int vehicle, ref int owner) { owner = NetworkGetEntityOwner(vehicle); return owner >= 0; }
        public static bool NetworkRequestControlOfEntity(int entity) { if (E(entity) != null) E(entity).Owner = Host.LocalPlayer; return true; }
        public static bool NetworkHasControlOfEntity(int entity) => NetworkGetEntityOwner(entity) == Host.LocalPlayer;
        public static void SetNetworkIdExistsOnAllMachines(int netId, bool toggle) { }
        public static void SetNetworkIdCanMigrate(int netId, bool toggle) { }
        public static void NetworkSetNetworkIdDynamic(int netId, bool toggle) { }

        // models, anims and tasks
        public static void RequestModel(uint model) { }
        /// <summary>
        /// Always true, so a model is ready at once; in the game this stays false until the
        /// requested model has streamed in.
        /// </summary>
        public static bool HasModelLoaded(uint model) => true;
        public static void SetModelAsNoLongerNeeded(uint model) { }
        public static void RequestAnimDict(string dict) => Host.AnimDicts.Add(dict);
        public static bool HasAnimDictLoaded(string dict) => Host.AnimDicts.Contains(dict);
        public static void RemoveAnimDict(string dict) => Host.AnimDicts.Remove(dict);
        public static void TaskPlayAnim(int ped, string dict, string name, float blendIn, float blendOut, int duration, int flags, float rate, bool lockX, bool lockY, bool lockZ)
        {
            bool secondary = (flags & 16) != 0;
            E(ped).Anims[secondary ? 1 : 0] = new AnimData { Dict = dict, Name = name, Flags = flags, Ends = duration > 0 ? Host.Now + duration : -1 };
            if (!secondary) E(ped).Scenario = null;
        }
        public static bool IsEntityPlayingAnim(int entity, string dict, string name, int taskFlag) => E(entity)?.PlayingAnim(dict, name) ?? false;
        public static void StopAnimTask(int ped, string dict, string name, float speed)
        {
            for (int i = 0; i < 2; i++)
                if (E(ped).Anims[i]?.Dict == dict && E(ped).Anims[i]?.Name == name) E(ped).Anims[i] = null;
        }
        public static void TaskStartScenarioInPlace(int ped, string scenario, int p2, bool enterAnim) { E(ped).Scenario = scenario; E(ped).Anims[0] = null; }
        public static bool IsPedUsingScenario(int ped, string scenario) => E(ped).Scenario == scenario;
        public static void ClearPedTasks(int ped)
        {
            var e = E(ped);
            e.Anims[0] = e.Anims[1] = null;
            e.Scenario = e.MoveNetwork = null;
            e.MoveTarget = null;
        }
        public static void ClearPedSecondaryTask(int ped)
        {
            E(ped).Anims[1] = null;
            E(ped).MoveNetwork = null;
        }
        /// <summary>
        /// The heading is applied at once, and Host.Frame puts the ped on the target on the next
        /// frame; speed, timeout and slide are ignored, whereas in the game the ped walks there.
        /// </summary>
        public static void TaskGoStraightToCoord(int ped, float x, float y, float z, float speed, int timeout, float heading, float slide)
        {
            E(ped).MoveTarget = new Vector3(x, y, z);
            E(ped).Heading = heading;
        }
        // A script task is finished (7) once the ped has reached where it was sent, which the next frame does.
        public static int GetScriptTaskStatus(int ped, uint task) => E(ped).MoveTarget.HasValue ? 1 : 7;
        /// <summary>
        /// Only minTime is used; maxTime and the ragdoll type are ignored.
        /// </summary>
        public static void SetPedToRagdoll(int ped, int minTime, int maxTime, int type, bool a, bool b, bool c) => E(ped).RagdollUntil = Host.Now + minTime;
        public static bool IsPedRagdoll(int ped) => Host.Now < E(ped).RagdollUntil;
        public static void SetPedCanPlayGestureAnims(int ped, bool toggle) { }
        public static void SetPedPathCanUseLadders(int ped, bool toggle) { }
        public static void SetEnableHandcuffs(int ped, bool toggle) => E(ped).Handcuffs = toggle;
        public static void SetPedCanBeDraggedOut(int ped, bool toggle) { }
        /// <summary>
        /// Every ped gets the PLAYER group's hash here, and the two relationship setters below do
        /// nothing.
        /// </summary>
        public static int GetPedRelationshipGroupHash(int ped) => GetHashKey("PLAYER");
        public static void SetPedRelationshipGroupHash(int ped, uint group) { }
        public static void SetRelationshipBetweenGroups(int relationship, uint group1, uint group2) { }
        public static bool IsPedUsingActionMode(int ped) => E(ped).ActionMode;
        public static void SetPedUsingActionMode(int ped, bool toggle, int p2, string action) => E(ped).ActionMode = toggle;
        public static void SetPedResetFlag(int ped, int flag, bool toggle) { }
        public static void TaskMoveNetworkByName(int ped, string network, float p2, bool p3, string dict, int flags) => E(ped).MoveNetwork = network;
        public static bool N_0x921ce12c489c4c41(int ped) => E(ped).MoveNetwork != null;
        public static void N_0xd5bb4025ae449a4e(int ped, string signal, float value) { }
        public static void N_0xb0a6cfd2c69c1088(int ped, string signal, bool value) { }

        // weapons
        public static bool GetCurrentPedWeapon(int ped, ref uint weapon, bool p2) { weapon = E(ped).CurrentWeapon; return weapon != (uint)WeaponHash.Unarmed; }
        public static int GetAmmoInPedWeapon(int ped, uint weapon) => E(ped).Weapons.TryGetValue(weapon, out var ammo) ? ammo : 0;
        public static void SetCurrentPedWeapon(int ped, uint weapon, bool equipNow) => E(ped).CurrentWeapon = weapon;
        public static void RemoveWeaponFromPed(int ped, uint weapon)
        {
            E(ped).Weapons.Remove(weapon);
            if (E(ped).CurrentWeapon == weapon) E(ped).CurrentWeapon = (uint)WeaponHash.Unarmed;
        }
        public static void GiveWeaponToPed(int ped, uint weapon, int ammo, bool hidden, bool equipNow)
        {
            E(ped).Weapons[weapon] = Math.Max(ammo, 0);
            if (equipNow) E(ped).CurrentWeapon = weapon;
        }
        public static bool SetAmmoInClip(int ped, uint weapon, int ammo) { E(ped).Weapons[weapon] = ammo; return true; }

        // vehicles
        public static bool IsPedInAnyVehicle(int ped, bool atGetIn) => E(ped).Vehicle != 0;
        public static int GetVehiclePedIsIn(int ped, bool last) => last ? E(ped).LastVehicle : E(ped).Vehicle;
        /// <summary>
        /// Always 0, so no ped is ever seen trying to enter a vehicle, unlike the game.
        /// </summary>
        public static int GetVehiclePedIsTryingToEnter(int ped) => 0;
        public static int GetPedInVehicleSeat(int vehicle, int seat) => E(vehicle).Seats.TryGetValue(seat, out var ped) ? ped : 0;
        public static bool IsVehicleSeatFree(int vehicle, int seat) => GetPedInVehicleSeat(vehicle, seat) == 0;
        /// <summary>
        /// Seats the ped at once, pushing out whoever held that seat, whereas in the game the ped
        /// walks to the vehicle and climbs in over time.
        /// </summary>
        public static void TaskEnterVehicle(int ped, int vehicle, int timeout, int seat, float speed, int flag, int p6)
        {
            int other = GetPedInVehicleSeat(vehicle, seat);
            if (other != 0) TaskLeaveVehicle(other, vehicle, 0);
            var e = E(ped);
            E(vehicle).Seats[seat] = ped;
            e.Vehicle = e.LastVehicle = vehicle; e.Seat = seat; e.Position = E(vehicle).Position;
        }
        /// <summary>
        /// Instant here: the ped is set down by a door at once, and flag 256 only marks that door
        /// open.
        /// </summary>
        public static void TaskLeaveVehicle(int ped, int vehicle, int flags)
        {
            var e = E(ped);
            if (e.Vehicle == 0) return;
            if ((flags & 256) != 0) E(e.Vehicle).OpenDoors.Add(e.Seat + 1);
            E(e.Vehicle).Seats.Remove(e.Seat);
            e.Position = GetWorldPositionOfEntityBone(e.Vehicle, e.Seat % 2 == 0 ? 3 : 2);
            e.Vehicle = 0; e.Seat = -3;
        }
        public static void TaskOpenVehicleDoor(int ped, int vehicle, int timeout, int seat, float speed)
        {
            E(ped).MoveTarget = GetWorldPositionOfEntityBone(vehicle, seat == 1 ? 4 : seat == 2 ? 5 : seat == 0 ? 3 : 2);
            E(vehicle).OpenDoors.Add(seat + 1);
        }
        public static void SetVehicleDoorOpen(int vehicle, int door, bool loose, bool instantly) => E(vehicle).OpenDoors.Add(door);
        public static void SetVehicleEngineOn(int vehicle, bool on, bool instantly, bool disableAutoStart) => E(vehicle).EngineOn = on;
        public static void SetVehicleFullbeam(int vehicle, bool on) { if (E(vehicle) != null) E(vehicle).Fullbeam = on; }
        public static int AddSpeedZoneForCoord(float x, float y, float z, float radius, float speed, bool p5)
        {
            int id = Host.SpeedZones.Count == 0 ? 1 : Host.SpeedZones.Keys.Max() + 1;
            Host.SpeedZones[id] = new Vector3(x, y, z);
            return id;
        }
        public static bool RemoveSpeedZone(int id) => Host.SpeedZones.Remove(id);

        // controls
        public static bool IsUsingKeyboard(int padIndex) => true;
        public static void DisableControlAction(int group, int control, bool disable) { if (disable) Host.Disabled.Add(control); }
        public static bool IsControlPressed(int group, int control) => (Host.Held.Contains(control) || Host.JustPressed.Contains(control)) && !Host.Disabled.Contains(control);
        public static bool IsControlJustPressed(int group, int control) => Host.JustPressed.Contains(control) && !Host.Disabled.Contains(control);
        public static bool IsDisabledControlJustPressed(int group, int control) => Host.JustPressed.Contains(control);
        public static bool IsPauseMenuActive() => Host.PauseMenu;
        public static bool IsScreenFadingIn() => false;
        public static bool IsScreenFadingOut() => false;

        // camera, light, voice and shape tests
        public static Vector3 GetGameplayCamRot(int order) => Host.CamRot;
        public static float GetGameplayCamRelativePitch() => Host.CamRot.X;
        /// <summary>
        /// Fixed values: the relative heading is always 0 and the view mode always 1, whatever the
        /// camera does.
        /// </summary>
        public static float GetGameplayCamRelativeHeading() => 0f;
        public static int GetFollowPedCamViewMode() => 1;
        public static void DrawSpotLightWithShadow(float x, float y, float z, float dx, float dy, float dz, int r, int g, int b, float distance, float brightness, float roundness, float radius, float falloff, int shadow)
            => Host.Lights.Add(new[] { new Vector3(x, y, z), new Vector3(dx, dy, dz) });
        /// <summary>
        /// Shape tests never hit here: the handle is always 1 and the result always reports no hit
        /// with status 2, whereas the game reports what the capsule actually touched.
        /// </summary>
        public static int StartShapeTestCapsule(float x1, float y1, float z1, float x2, float y2, float z2, float radius, int flags, int ignore, int p9) => 1;
        public static int GetShapeTestResult(int handle, ref bool hit, ref Vector3 end, ref Vector3 normal, ref int entity) { hit = false; return 2; }
        public static void MumbleSetAudioInputDistance(float distance) => Host.VoiceDistance = distance;
        public static float MumbleGetTalkerProximity() => Host.VoiceDistance;

        // maths
        public static float Vdist(float x1, float y1, float z1, float x2, float y2, float z2) => new Vector3(x1, y1, z1).DistanceTo(new Vector3(x2, y2, z2));
        public static float Vdist2(float x1, float y1, float z1, float x2, float y2, float z2) => (float)Math.Pow(Vdist(x1, y1, z1, x2, y2, z2), 2);
        public static float GetDistanceBetweenCoords(float x1, float y1, float z1, float x2, float y2, float z2, bool useZ) => Vdist(x1, y1, useZ ? z1 : 0, x2, y2, useZ ? z2 : 0);

        // text, feed, NUI, commands and state bags
        public static void SetTextFont(int font) { }
        public static void SetTextWrap(float start, float end) { }
        public static void SetTextScale(float scale, float size) { }
        public static void SetTextJustification(int justification) { }
        public static void SetTextColour(int r, int g, int b, int a) { }
        public static void SetTextOutline() { }
        public static void BeginTextCommandDisplayText(string format) => Host.text = "";
        public static void BeginTextCommandThefeedPost(string format) => Host.text = "";
        public static void AddTextComponentSubstringPlayerName(string text) => Host.text += text;
        public static void EndTextCommandDisplayText(float x, float y) => Host.DrawnText.Add(Host.text);
        public static int EndTextCommandThefeedPostTicker(bool blink, bool brief) => Host.Notify(Host.text);
        public static void ThefeedRemoveItem(int id) => Host.Feed.Remove(id);
        public static bool SendNuiMessage(string json)
        {
            Host.NuiMessages.Add(json);
            Host.Write("NUI message " + json);
            return true;
        }
        public static void SetNuiFocus(bool focus, bool cursor) => Host.NuiFocus = focus;
        public static void SetCursorLocation(float x, float y) { }
        public static void RegisterNuiCallbackType(string name) => Host.NuiCallbacks.Add(name);
        /// <summary>
        /// The restricted flag is not stored, so any command registered here can be run, whereas
        /// FiveM checks permission for restricted commands.
        /// </summary>
        public static void RegisterCommand(string name, Delegate handler, bool restricted) => Host.Commands[name] = handler;
        public static void ExecuteCommand(string line) => Host.Execute(line);
        public static void RegisterKeyMapping(string command, string description, string mapper, string key)
        {
            Host.KeyMappings[command] = key;
            Host.Write($"key mapping {command} ({description}): {mapper} {key}");
        }
        /// <summary>
        /// The bag filter is ignored, so a handler fires for every bag whose key matches (or for
        /// any key when key is null), whereas FiveM also filters by bag name; the returned cookie
        /// is just the list's count.
        /// </summary>
        public static int AddStateBagChangeHandler(string key, string bag, Delegate handler)
        {
            Host.StateHandlers.Add(new KeyValuePair<string, Delegate>(key, handler));
            return Host.StateHandlers.Count;
        }
    }
}
