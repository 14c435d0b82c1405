/*
 * Registers a set of developer console commands, but only if the TestCommands setting is true when
 * Register runs, so Bind has to run first. Each command is a lambda handed to
 * Terminal.ConsoleCommand. The lambdas read game state through Unity physics queries, through
 * Harmony's Traverse and AccessTools reflection, or through the player's Animator, and they report
 * through Print, which writes to the console and to the ClimbRig log. The Placed list is shared
 * state: sc_place adds to it and "sc_place clear" empties it. sc_sway and sc_rigtrace write static
 * values on ClimbRig. Grab and Trace are coroutines started on the local player; they sample at
 * the end of each frame and write their results only after every frame has been collected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using BepInEx.Configuration;

namespace Valheim_Climbing_Mod;

/// <summary>
/// Console commands for testing the climbing: look around the player, read what the game holds,
/// place prefabs and log frames. Off by default; enabled with the TestCommands setting.
/// </summary>
internal static class ClimbDebugCommands
{
    /// <summary>
    /// Assigned by Bind and null until then; Register checks for null, so calling Register before
    /// Bind registers nothing.
    /// </summary>
    public static ConfigEntry<bool> Enabled = null!;
    /// <summary>
    /// Objects created by sc_place, kept so that "sc_place clear" can destroy them; entries
    /// destroyed by other means compare equal to null under Unity's check and are skipped there.
    /// </summary>
    private static readonly List<GameObject> Placed = new List<GameObject>();

    /// <summary>
    /// sc_skill compares entries of the player's skill list against this value, and it uses the
    /// lower-cased ToString of this value to build the localization key.
    /// </summary>
    private const Skills.SkillType ClimbingSkillType = (Skills.SkillType)1879153461;

    /// <summary>
    /// LayerMask.GetMask turns these names into the mask used by sc_cols and sc_ray, so those two
    /// commands see only colliders on these layers; sc_near uses ~0 and sees every layer.
    /// </summary>
    private static readonly string[] ClimbLayers = { "Default", "static_solid", "terrain", "piece", "Default_small" };

    /// <summary>
    /// The default is false, so none of the commands exist unless the setting is turned on.
    /// </summary>
    public static void Bind(ConfigFile config) => Enabled = config.Bind("Debug", "TestCommands", false, "Console commands for testing (sc_near, sc_findloc, sc_place).");

    public static void Register()
    {
        // Read once, at registration, so changing the setting later adds or removes no commands.
        if (Enabled == null || !Enabled.Value)
        {
            return;
        }

        // What has colliders near the player.
        new Terminal.ConsoleCommand("sc_near", "list what has colliders near the player. usage: sc_near [radius]", args =>
        {
            Player? player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            // The radius defaults to 6 both when it is omitted and when the text does not parse as
            // a number.
            float radius = args.Length > 1 ? Parse(args[1], 6f) : 6f;
            Dictionary<GameObject, Bounds> roots = new Dictionary<GameObject, Bounds>();
            // ~0 selects every layer, and QueryTriggerInteraction.Ignore leaves trigger volumes
            // out.
            foreach (Collider c in Physics.OverlapSphere(player.transform.position, radius, ~0, QueryTriggerInteraction.Ignore))
            {
                // Leaves out the player's own colliders, found through the Player component on
                // their attached rigidbody.
                if (c.attachedRigidbody != null && c.attachedRigidbody.GetComponent<Player>() != null)
                {
                    continue;
                }
                // Colliders are grouped under their networked object (the nearest ZNetView above
                // them) or else their transform root, so a piece with several colliders shows as
                // one line with one combined box.
                ZNetView? logical = c.GetComponentInParent<ZNetView>();
                GameObject root = logical != null ? logical.gameObject : c.transform.root.gameObject;
                // Bounds is a struct, so the value from TryGetValue is a copy; the merged box only
                // takes effect once it is written back into the dictionary.
                if (roots.TryGetValue(root, out Bounds b))
                {
                    b.Encapsulate(c.bounds);
                    roots[root] = b;
                }
                else
                {
                    roots[root] = c.bounds;
                }
            }

            Vector3 p = player.transform.position;
            // Sorted by distance from the player to the nearest point of each combined box, which
            // is 0 when the player stands inside the box; only the nearest 25 are printed.
            foreach (KeyValuePair<GameObject, Bounds> kv in roots.OrderBy(r => (r.Value.ClosestPoint(p) - p).sqrMagnitude).Take(25))
            {
                Vector3 centre = kv.Value.center;
                Vector3 size = kv.Value.size;
                Print(args, $"{kv.Key.name} layer={LayerMask.LayerToName(kv.Key.layer)} centre={V(centre)} size={V(size)} dist={Vector3.Distance(kv.Value.ClosestPoint(p), p):F1}");
            }
        });

        // Which individual colliders are near a point, and how big they are.
        new Terminal.ConsoleCommand("sc_cols", "the colliders a climber holds on to, near a point. usage: sc_cols <x> <y> <z> [radius]", args =>
        {
            if (args.Length < 4)
            {
                return;
            }
            // A coordinate that fails to parse becomes 0, so "sc_cols a 5 b" looks around (0,5,0).
            Vector3 at = new Vector3(Parse(args[1], 0f), Parse(args[2], 0f), Parse(args[3], 0f));
            float radius = args.Length > 4 ? Parse(args[4], 4f) : 4f;
            int mask = LayerMask.GetMask(ClimbLayers);
            // Unlike sc_near, these colliders are not grouped; each one is listed, nearest first,
            // up to 30.
            foreach (Collider c in Physics.OverlapSphere(at, radius, mask, QueryTriggerInteraction.Ignore).OrderBy(c => (c.bounds.ClosestPoint(at) - at).sqrMagnitude).Take(30))
            {
                // Mesh colliders report their vertex count and a convex flag, for example
                // "mesh(240v,convex)". Other colliders report their type name with "Collider"
                // removed, so BoxCollider shows as "Box".
                string shape = c is MeshCollider mc
                    ? $"mesh({(mc.sharedMesh != null ? mc.sharedMesh.vertexCount : 0)}v{(mc.convex ? ",convex" : "")})"
                    : c.GetType().Name.Replace("Collider", "");
                Print(args, $"{c.transform.root.name}/{c.name} {shape} layer={LayerMask.LayerToName(c.gameObject.layer)} min={V(c.bounds.min)} max={V(c.bounds.max)}");
            }
        });

        // Where the climbing ray actually lands, and on what.
        new Terminal.ConsoleCommand("sc_ray", "what a ray hits on the climbing layers. usage: sc_ray <x> <y> <z> <dx> <dy> <dz>", args =>
        {
            if (args.Length < 7)
            {
                return;
            }
            Vector3 from = new Vector3(Parse(args[1], 0f), Parse(args[2], 0f), Parse(args[3], 0f));
            Vector3 dir = new Vector3(Parse(args[4], 0f), Parse(args[5], 0f), Parse(args[6], 0f));
            int mask = LayerMask.GetMask(ClimbLayers);
            // The direction is normalized, so the reported dist is in world units along the ray
            // and the ray stops at 50.
            if (Physics.Raycast(from, dir.normalized, out RaycastHit hit, 50f, mask, QueryTriggerInteraction.Ignore))
            {
                Print(args, $"hit {hit.collider.transform.root.name}/{hit.collider.name} at {V(hit.point)} normal={V(hit.normal)} dist={hit.distance:F2}");
            }
            else
            {
                Print(args, "no hit");
            }
        });

        // What the climbing code sees of the controls this frame.
        new Terminal.ConsoleCommand("sc_input", "what the climbing code sees of the controls", args =>
        {
            Player? player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            // TakeInput is called by name through Traverse, so the call resolves at run time
            // whatever the method's access.
            bool takeInput = Traverse.Create(player).Method("TakeInput").GetValue<bool>();
            // Lists the open state of each screen and the chat focus next to takeInput, along with
            // the raw climb key and vertical axis readings on the next line.
            Print(args, $"menu={Menu.IsVisible()} inventory={InventoryGui.IsVisible()} console={Console.IsVisible()} " +
                        $"textInput={TextInput.IsVisible()} minimap={Minimap.IsOpen()} chat={Chat.instance != null && Chat.instance.HasFocus()} " +
                        $"store={StoreGui.IsVisible()} freefly={GameCamera.InFreeFly()}");
            Print(args, $"takeInput={takeInput} climbKey={Input.GetKey(ClimbingModPlugin.ClimbKey.Value)} vertical={Input.GetAxis("Vertical"):F2} climbing={ClimbingState.IsClimbing(player)}");
        });

        // Take the keyboard focus off the chat box.
        new Terminal.ConsoleCommand("sc_unchat", "take the keyboard focus off the chat box (it blocks all player input)", args =>
        {
            if (Chat.instance == null)
            {
                return;
            }
            // The chat's m_input field is read by reflection; its type is not known here, so its
            // methods are searched by name.
            object? input = Traverse.Create(Chat.instance).Field("m_input").GetValue();
            foreach (System.Reflection.MethodInfo m in input?.GetType().GetMethods() ?? new System.Reflection.MethodInfo[0])
            {
                if (m.Name != "DeactivateInputField")
                {
                    continue;
                }
                System.Reflection.ParameterInfo[] p = m.GetParameters();
                // Only the first method named DeactivateInputField is called: with no arguments if
                // it takes none, otherwise with a single true.
                m.Invoke(input, p.Length == 0 ? null : new object[] { true });
                Print(args, $"called {m}");
                break;
            }
            // The m_focused flag is cleared directly whether or not a matching method was found;
            // HasFocus is printed afterwards to show the outcome.
            Traverse.Create(Chat.instance).Field("m_focused").SetValue(false);
            Print(args, $"chat focus={Chat.instance.HasFocus()}");
        });

        // What clips are playing under the rig right now, and with what weight.
        new Terminal.ConsoleCommand("sc_anim", "the clips the player's own animator is playing under the climbing rig", args =>
        {
            Player? player = Player.m_localPlayer;
            // Uses the first Animator found in the player's children; with no player or no
            // animator the command prints nothing.
            Animator? animator = player != null ? player.GetComponentInChildren<Animator>() : null;
            if (animator == null)
            {
                return;
            }
            for (int layer = 0; layer < animator.layerCount; layer++)
            {
                AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(layer);
                // normalizedTime counts whole loops, so the modulo keeps the position within the
                // current one; for example, 2.35 prints as 0.35.
                System.Text.StringBuilder line = new System.Text.StringBuilder($"layer {layer} ({animator.GetLayerName(layer)}) weight={animator.GetLayerWeight(layer):F2} speed={state.speed:F2} loop={state.loop} time={state.normalizedTime % 1f:F2} length={state.length:F2}s clips:");
                foreach (AnimatorClipInfo clip in animator.GetCurrentAnimatorClipInfo(layer))
                {
                    line.Append($" {clip.clip.name}({clip.weight:F2},{clip.clip.length:F2}s)");
                }
                Print(args, line.ToString());
            }
        });

        // The game's parameters, so the climbing layer can be timed against what drives it.
        new Terminal.ConsoleCommand("sc_animparams", "the parameters the game feeds the player's animator", args =>
        {
            Player? player = Player.m_localPlayer;
            Animator? animator = player != null ? player.GetComponentInChildren<Animator>() : null;
            if (animator == null)
            {
                return;
            }
            System.Text.StringBuilder line = new System.Text.StringBuilder();
            foreach (AnimatorControllerParameter p in animator.parameters)
            {
                // Float, int and bool values are boxed into the object so that the checks below
                // can test their type; trigger parameters get the string "trigger", which none of
                // the checks skip, so every trigger is listed.
                object? value = p.type == AnimatorControllerParameterType.Float ? animator.GetFloat(p.nameHash)
                            : p.type == AnimatorControllerParameterType.Int ? animator.GetInteger(p.nameHash)
                            : p.type == AnimatorControllerParameterType.Bool ? animator.GetBool(p.nameHash)
                            : "trigger";
                // Approximately treats a float very close to zero as zero, so tiny leftovers are
                // hidden as well.
                if (value is float f && Mathf.Approximately(f, 0f))
                {
                    continue;
                }
                if (value is bool b && !b)
                {
                    continue;
                }
                if (value is int i && i == 0)
                {
                    continue;
                }
                line.Append($"{p.name}={value} ");
            }
            Print(args, "non-zero: " + line);
        });

        // What a game type offers, so a patch names methods and fields that exist.
        // sc_api Player | sc_api TextInput IsVisible | sc_api Animator
        new Terminal.ConsoleCommand("sc_api", "members of a game type, for finding what to patch. usage: sc_api <type> [name part]", args =>
        {
            if (args.Length < 2)
            {
                return;
            }
            // AccessTools.TypeByName looks the name up across the loaded assemblies and returns
            // null when nothing matches.
            Type type = AccessTools.TypeByName(args[1]);
            if (type == null)
            {
                Print(args, "no such type");
                return;
            }
            // Without DeclaredOnly, inherited methods are listed as well; sc_il, by contrast,
            // limits itself to the type's own methods.
            foreach (System.Reflection.MethodInfo m in type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic))
            {
                // The optional third argument is a case-insensitive substring filter on the name,
                // applied in the same way to fields below.
                if (args.Length > 2 && m.Name.IndexOf(args[2], StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                string ps = string.Join(",", m.GetParameters().Select(p => p.ParameterType.Name));
                Print(args, $"{(m.IsStatic ? "static " : "")}{m.ReturnType.Name} {m.Name}({ps})");
            }
            foreach (System.Reflection.FieldInfo f in type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic))
            {
                if (args.Length > 2 && f.Name.IndexOf(args[2], StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                Print(args, $"field {(f.IsStatic ? "static " : "")}{f.FieldType.Name} {f.Name}");
            }
        });

        // What the game itself holds in a field of the player or the camera; arrays are listed item by item.
        new Terminal.ConsoleCommand("sc_field", "read fields of the local player, or of the camera with cam.<name>. usage: sc_field <name> [name...]", args =>
        {
            for (int i = 1; i < args.Length; i++)
            {
                // A "cam." prefix switches the target to GameCamera.instance and removes those
                // four characters, so "cam.foo" reads the field foo on the camera; every other
                // name is read on the local player.
                object? target = args[i].StartsWith("cam.") ? (object?)GameCamera.instance : Player.m_localPlayer;
                string name = args[i].StartsWith("cam.") ? args[i].Substring(4) : args[i];
                if (target == null)
                {
                    Print(args, $"{args[i]}: no target");
                    continue;
                }
                // AccessTools.Field finds the field by name whatever its access, and returns null
                // when there is no such field.
                System.Reflection.FieldInfo f = AccessTools.Field(target.GetType(), name);
                if (f == null)
                {
                    Print(args, $"{args[i]}: no such field");
                    continue;
                }
                object? value = f.GetValue(target);
                // Arrays are expanded item by item. A Unity object prints its name, or "destroyed"
                // when the reference is set but fails Unity's liveness check.
                if (value is Array arr)
                {
                    List<string> items = new List<string>();
                    foreach (object? it in arr)
                    {
                        items.Add(it == null ? "null" : it is UnityEngine.Object o ? (o ? o.name : "destroyed") : it.ToString());
                    }
                    // For example, a three-item array prints as "[3: a, b, null]".
                    value = $"[{arr.Length}: {string.Join(", ", items)}]";
                }
                Print(args, $"{args[i]}={value ?? "null"}");
            }
        });

        // The climbing skill exactly as the game holds it. show opens the skills screen; save writes the character out.
        new Terminal.ConsoleCommand("sc_skill", "the climbing skill as the game holds it; show opens the skills screen, save writes the character. usage: sc_skill [show|save]", args =>
        {
            Player? player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            // show and save are separate checks, and the skill line is printed in every case
            // afterwards, so the plain command only reports.
            if (args.Length > 1 && args[1] == "show")
            {
                // Shows the inventory screen first and then switches it to the skills panel.
                InventoryGui.instance.Show(null, 1);
                InventoryGui.instance.OnOpenSkills();
            }
            if (args.Length > 1 && args[1] == "save")
            {
                Game.instance.SavePlayerProfile(false, false);
            }
            Skills skills = player.GetSkills();
            // Finds the entry whose m_info.m_skill equals ClimbingSkillType; the result is null
            // when the player holds no such entry, and the total skill count is then printed
            // instead.
            Skills.Skill? climb = skills.GetSkillList().Find(s => s.m_info != null && s.m_info.m_skill == ClimbingSkillType);
            // The localization key is "$skill_" followed by the lower-cased ToString of the skill
            // type.
            string name = Localization.instance.Localize("$skill_" + ClimbingSkillType.ToString().ToLower());
            Print(args, climb == null
                ? $"climbing skill: not in the list ({skills.GetSkillList().Count} skills) name={name}"
                : $"climbing skill: level={climb.m_level:F2} accumulator={climb.m_accumulator:F3} " +
                  $"progress={climb.GetLevelPercentage():P0} step={climb.m_info.m_increseStep} " +
                  $"icon={(climb.m_info.m_icon ? climb.m_info.m_icon.name : "none")} name={name}");
        });

        // The torso sway, tried with values.
        new Terminal.ConsoleCommand("sc_sway", "how much the body shifts and turns with each limb that moves. usage: sc_sway [amount] (1 is the tuned value, 0 off)", args =>
        {
            if (args.Length > 1)
            {
                // Clamped so that it is never negative; text that does not parse counts as 1.
                ClimbRig.SwayScale = Mathf.Max(Parse(args[1], 1f), 0f);
            }
            // Shows the scale in force at run time next to the TorsoSway config toggle, which is a
            // separate setting.
            Print(args, $"sway={ClimbRig.SwayScale:F2} (config TorsoSway={(ClimbRig.Sway != null && ClimbRig.Sway.Value ? "on" : "off")})");
        });

        // Stills of the picture as shown on screen.
        new Terminal.ConsoleCommand("sc_grab", "save the next N frames as shown on screen. usage: sc_grab <count> <dir>", args =>
        {
            if (args.Length < 3 || Player.m_localPlayer == null)
            {
                return;
            }
            int count = int.Parse(args[1]);
            // The directory is created before the coroutine starts; it has to exist before Grab
            // writes its files.
            Directory.CreateDirectory(args[2]);
            // The coroutine is hosted on the player's MonoBehaviour, so it stops if that object is
            // destroyed or disabled.
            Player.m_localPlayer.StartCoroutine(Grab(count, args[2]));
            Print(args, $"grabbing {count} frames to {args[2]}");
        });

        // Body, model and bone positions, recorded at the end of each frame and logged afterwards.
        new Terminal.ConsoleCommand("sc_trace", "log the body, model and bone positions at the end of the next N frames. usage: sc_trace <count>", args =>
        {
            if (args.Length < 2 || Player.m_localPlayer == null)
            {
                return;
            }
            Player.m_localPlayer.StartCoroutine(Trace(int.Parse(args[1])));
        });

        // How many frames of the rig's right-leg solve to log.
        new Terminal.ConsoleCommand("sc_rigtrace", "log the rig's right-leg solve for the next N frames. usage: sc_rigtrace <count>", args =>
        {
            if (args.Length > 1)
            {
                // This only sets ClimbRig.TraceFrames; without a count the command does nothing.
                ClimbRig.TraceFrames = int.Parse(args[1]);
            }
        });

        // What the game does inside any of its methods: the calls it makes and the fields it
        // touches. sc_api lists names; this shows the mechanism.
        // sc_il Character ApplyFallDamage | sc_il Player *
        new Terminal.ConsoleCommand("sc_il", "the calls and field accesses in a game method's IL. usage: sc_il <type> <method name part>", args =>
        {
            if (args.Length < 3)
            {
                return;
            }
            Type type = AccessTools.TypeByName(args[1]);
            if (type == null)
            {
                Print(args, "no such type");
                return;
            }
            // DeclaredOnly keeps the search to methods declared on the type itself.
            foreach (System.Reflection.MethodInfo m in type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly))
            {
                // "*" matches every method; any other argument is a case-insensitive substring of
                // the method name.
                if (args[2] != "*" && m.Name.IndexOf(args[2], StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                // Abstract methods and methods without a body have no IL to read, so they are
                // skipped.
                if (m.IsAbstract || m.GetMethodBody() == null)
                {
                    continue;
                }
                System.Text.StringBuilder line = new System.Text.StringBuilder();
                try
                {
                    // Harmony returns the method's instructions as they currently stand, so any
                    // patches already applied to the method appear in the listing.
                    foreach (CodeInstruction ci in PatchProcessor.GetCurrentInstructions(m))
                    {
                        string op = ci.opcode.Name;
                        // Keeps only calls, field loads and stores, float constants and
                        // constructors. A float constant prints as its bare value, a branch prints
                        // as " |" and a return prints as " RET", giving lines such as "Foo:
                        // call:Bar.Baz 0.5 | RET".
                        if (op.StartsWith("call") || op.StartsWith("ldfld") || op.StartsWith("stfld") || op.StartsWith("ldsfld") || op.StartsWith("stsfld") || op.StartsWith("ldc.r4") || op.StartsWith("newobj"))
                        {
                            // Methods and fields print as DeclaringType.Name; any other operand
                            // uses ToString, or empty text when there is none.
                            string operand = ci.operand is System.Reflection.MethodBase mb ? $"{mb.DeclaringType?.Name}.{mb.Name}" : ci.operand is System.Reflection.FieldInfo fi ? $"{fi.DeclaringType?.Name}.{fi.Name}" : ci.operand?.ToString() ?? "";
                            line.Append(op.StartsWith("ldc") ? $" {operand}" : $" {op}:{operand}");
                        }
                        else if (op.StartsWith("br") || op.StartsWith("ret"))
                        {
                            line.Append(op.StartsWith("ret") ? " RET" : " |");
                        }
                    }
                }
                catch (Exception e)
                {
                    // The exception's type name is appended, so one unreadable method still prints
                    // a line and the loop moves on to the next.
                    line.Append($" <{e.GetType().Name}>");
                }
                Print(args, $"{m.Name}:{line}");
            }
        });

        // Where a known thing is, so there is something to stand next to.
        // sc_findloc Crypt | sc_findloc Dvergr
        new Terminal.ConsoleCommand("sc_findloc", "nearest instances of a location. usage: sc_findloc <name part> [count]", args =>
        {
            if (ZoneSystem.instance == null || args.Length < 2)
            {
                return;
            }
            // m_locationInstances is read by reflection and used only if it is an IDictionary;
            // otherwise the command prints "no location list".
            object? dict = Traverse.Create(ZoneSystem.instance).Field("m_locationInstances").GetValue();
            if (dict is not System.Collections.IDictionary instances)
            {
                Print(args, "no location list");
                return;
            }
            // Without a local player, distances are measured from the world origin.
            Vector3 here = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            List<(float Dist, string Prefab, Vector3 Pos)> found = new List<(float, string, Vector3)>();
            foreach (object? inst in instances.Values)
            {
                // Each instance's m_location.m_prefabName and m_position are read through
                // Traverse; the name must contain the argument, ignoring case.
                Traverse t = Traverse.Create(inst);
                object? loc = t.Field("m_location").GetValue();
                string? prefab = loc != null ? Traverse.Create(loc).Field("m_prefabName").GetValue<string>() : null;
                if (prefab == null || prefab.IndexOf(args[1], StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                Vector3 pos = t.Field("m_position").GetValue<Vector3>();
                found.Add((Vector3.Distance(here, pos), prefab, pos));
            }
            // The count defaults to 5; it is parsed as a float and truncated, so "7.9" shows 7
            // entries.
            foreach ((float d, string prefab, Vector3 pos) in found.OrderBy(f => f.Dist).Take(args.Length > 2 ? (int)Parse(args[2], 5f) : 5))
            {
                Print(args, $"{prefab} at {V(pos)} dist={d:F0}");
            }
            if (found.Count == 0)
            {
                Print(args, "none");
            }
        });

        // Put a prefab somewhere, rotated however you like, for surveying a real model
        // instead of reasoning about one. Collider bounds come back so size is a fact.
        new Terminal.ConsoleCommand("sc_place", "place a prefab at any rotation. usage: sc_place <prefab> <x> <y> <z> [yaw] [pitch] [roll] | clear", args =>
        {
            if (ZNetScene.instance == null || args.Length < 2)
            {
                return;
            }
            // "clear" destroys every live object in Placed through ZNetScene, prints how many
            // entries the list held, and then empties it.
            if (args[1] == "clear")
            {
                foreach (GameObject g in Placed)
                {
                    if (g != null)
                    {
                        ZNetScene.instance.Destroy(g);
                    }
                }
                Print(args, $"removed {Placed.Count}");
                Placed.Clear();
                return;
            }
            // The prefab is looked up by name; both the prefab and three coordinates (at least
            // five arguments) are required.
            GameObject? prefab = ZNetScene.instance.GetPrefab(args[1]);
            if (prefab == null || args.Length < 5)
            {
                Print(args, "not found or no position");
                return;
            }
            Vector3 pos = new Vector3(Parse(args[2], 0f), Parse(args[3], 0f), Parse(args[4], 0f));
            // The arguments arrive in the order yaw, pitch, roll, but Euler takes (x, y, z): yaw
            // goes to y, pitch to x and roll to z. For example, "sc_place P 0 30 0 90" turns P 90
            // degrees about the vertical axis.
            Quaternion rot = Quaternion.Euler(args.Length > 6 ? Parse(args[6], 0f) : 0f, args.Length > 5 ? Parse(args[5], 0f) : 0f, args.Length > 7 ? Parse(args[7], 0f) : 0f);
            GameObject placed = UnityEngine.Object.Instantiate(prefab, pos, rot);
            // Recorded so that "sc_place clear" can remove it later.
            Placed.Add(placed);
            // Nullable, because the first solid collider seeds the box; with no non-trigger
            // collider at all, min and max print as "-".
            Bounds? all = null;
            foreach (Collider c in placed.GetComponentsInChildren<Collider>())
            {
                if (c.isTrigger)
                {
                    continue;
                }
                if (all == null)
                {
                    all = c.bounds;
                }
                else
                {
                    // Bounds is a struct, so it is copied out, extended and stored back.
                    Bounds merged = all.Value;
                    merged.Encapsulate(c.bounds);
                    all = merged;
                }
            }
            Print(args, $"placed {args[1]} min={(all == null ? "-" : V(all.Value.min))} max={(all == null ? "-" : V(all.Value.max))}");
        });
    }

    /// <summary>
    /// Invariant culture makes "1.5" parse the same way on every system locale; text that does not
    /// parse gives the fallback.
    /// </summary>
    private static float Parse(string s, float fallback) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback;

    /// <summary>
    /// Two decimals, separated by commas, in invariant culture; for example, (1, 2.5, -3) becomes
    /// "1.00,2.50,-3.00".
    /// </summary>
    private static string V(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "{0:F2},{1:F2},{2:F2}", v.x, v.y, v.z);

    /// <summary>Console output where there is one, the log always.</summary>
    private static void Print(Terminal.ConsoleEventArgs args, string text)
    {
        // There may be no console context, so the console line is optional, while the log line is
        // written whenever ClimbRig.Log is set.
        args.Context?.AddString(text);
        ClimbRig.Log?.LogInfo("[sc] " + text);
    }

    private static System.Collections.IEnumerator Grab(int count, string dir)
    {
        // The capture is capped at 1400 by 1100 pixels and centred horizontally; on a screen 1920
        // pixels wide the left edge is at (1920-1400)/2 = 260, and since ReadPixels counts y from
        // the bottom, the strip starts at the bottom edge.
        int w = Mathf.Min(1400, Screen.width);
        int h = Mathf.Min(1100, Screen.height);
        List<Texture2D> shots = new List<Texture2D>();
        List<string> names = new List<string>();
        for (int i = 0; i < count; i++)
        {
            // Waiting for the end of the frame means ReadPixels reads the finished picture of that
            // frame.
            yield return new WaitForEndOfFrame();
            Texture2D t = new Texture2D(w, h, TextureFormat.RGB24, false);
            t.ReadPixels(new Rect((Screen.width - w) / 2, 0, w, h), 0, 0);
            // Apply commits the pixels just read into the texture.
            t.Apply();
            shots.Add(t);
            // Each name carries the capture index, the game time and the frame number, so the
            // files sort in order and can be matched with sc_trace lines.
            names.Add($"grab_{i:D3}_{Time.time:F3}_{Time.frameCount}.png");
        }
        // Encoding and writing happen only after every frame has been captured, so no file work
        // falls between the captured frames.
        for (int i = 0; i < shots.Count; i++)
        {
            File.WriteAllBytes(Path.Combine(dir, names[i]), shots[i].EncodeToPNG());
            // Each texture is destroyed once written, releasing the memory it held.
            UnityEngine.Object.Destroy(shots[i]);
        }
    }

    private static System.Collections.IEnumerator Trace(int count)
    {
        // The player, body, bones and camera are resolved once at the start and reused for every
        // frame of the trace.
        Player player = Player.m_localPlayer;
        Animator animator = player.GetComponentInChildren<Animator>();
        Rigidbody body = player.GetComponent<Rigidbody>();
        Transform hips = animator.GetBoneTransform(HumanBodyBones.Hips);
        Transform hand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
        Transform foot = animator.GetBoneTransform(HumanBodyBones.RightFoot);
        Transform? cam = Camera.main != null ? Camera.main.transform : null;
        List<string> lines = new List<string>();
        // The header records the animator update and culling modes, the rigidbody interpolation
        // and the fixed step, which set how body and pose updates line up with rendered frames.
        lines.Add($"[trace] animator updateMode={animator.updateMode} culling={animator.cullingMode} rigidbody interpolation={body.interpolation} fixedDelta={Time.fixedDeltaTime}");
        float lastFixed = Time.fixedTime;
        for (int i = 0; i < count; i++)
        {
            yield return new WaitForEndOfFrame();
            // phys is 1 when fixedTime has advanced since the previous sample, that is, when at
            // least one physics step ran during that frame.
            bool physics = Time.fixedTime != lastFixed;
            lastFixed = Time.fixedTime;
            Vector3 p = player.transform.position;
            Vector3 rb = body.position;
            Vector3 h = hips.position;
            Vector3 hd = hand.position;
            Vector3 f = foot.position;
            // vis is the animator's position relative to its parent, so any offset of the model
            // from the body shows here.
            Vector3 vis = animator.transform.localPosition;
            lines.Add($"[trace] f={Time.frameCount} t={Time.time:F4} dt={Time.deltaTime:F4} phys={(physics ? 1 : 0)}" +
                      $" pos=({p.x:F4},{p.y:F4},{p.z:F4}) rb=({rb.x:F4},{rb.y:F4},{rb.z:F4}) yaw={player.transform.eulerAngles.y:F3}" +
                      $" vis=({vis.x:F4},{vis.y:F4},{vis.z:F4}) hips=({h.x:F4},{h.y:F4},{h.z:F4})" +
                      $" lhand=({hd.x:F4},{hd.y:F4},{hd.z:F4}) rfoot=({f.x:F4},{f.y:F4},{f.z:F4})" +
                      (cam != null ? $" cam=({cam.position.x:F4},{cam.position.y:F4},{cam.position.z:F4})" : ""));
        }
        // The lines are buffered and logged only after the last frame, so logging does not happen
        // during the traced frames.
        foreach (string line in lines)
        {
            ClimbRig.Log?.LogInfo(line);
        }
    }
}
