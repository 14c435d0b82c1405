/*
 * Exercises the mod's sc_ console commands, which exist because each World here turns TestCommands
 * on. Each test sets up the scene, types a line through World.Type and matches the text the
 * command wrote to the captured log. The tests cover the scene queries (near, cols, ray), the
 * input and GUI state the climbing reads, animator dumps, reflection over types, fields and method
 * bodies, the skill page, frame grabs, tracing, locations and placing pieces.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Valheim_Climbing_Mod.Tests;

public class ConsoleTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so each test gets its own temp
    /// directory, scene and log.
    /// </summary>
    private readonly World _world = new World("[Debug]\nTestCommands = true\n");

    [Fact]
    public void NearListsTheBoxesAroundThePlayerNearestFirst()
    {
        World.Box("Far", "static_solid", new Vector3(0f, 1f, 4f), Vector3.one);
        World.Box("Near", "piece", new Vector3(1.5f, 1f, 0f), Vector3.one);
        string all = _world.Type("sc_near");
        // Near's box spans x 1.0 to 2.0 and y 0.5 to 1.5, so its closest point to the origin,
        // (1.0, 0.5, 0), is about 1.12 away, which fits dist=1.1; the Far box comes no nearer than
        // 3.5 and must drop out of sc_near 2.
        Assert.Matches(@"Near layer=piece centre=1\.50,1\.00,0\.00 size=1\.00,1\.00,1\.00 dist=1\.1[\s\S]*Far layer=static_solid", all);
        Assert.DoesNotContain("Player", all);
        Assert.DoesNotContain("Far", _world.Type("sc_near 2"));
    }

    [Fact]
    public void ColsListsTheClimbableCollidersNearAPoint()
    {
        World.Box("Crate", "static_solid", new Vector3(2f, 1f, 0f), Vector3.one);
        // A Crate centred at (2, 1, 0) with size 1 spans 1.5,0.5,-0.5 to 2.5,1.5,0.5, as listed;
        // given only two numbers the command writes nothing at all.
        Assert.Contains("Crate/Crate Box layer=static_solid min=1.50,0.50,-0.50 max=2.50,1.50,0.50", _world.Type("sc_cols 2 1 0 1"));
        Assert.Equal("", _world.Type("sc_cols 2 1"));
    }

    [Fact]
    public void RayReportsWhatItHits()
    {
        World.Box("Target", "static_solid", new Vector3(0f, 1f, 3f), Vector3.one);
        // From (0, 1, 0) along +z the ray meets the Target's near face at z = 3 - 0.5 = 2.5, with
        // the normal pointing back along -z; started at z = 4, past the box's far face at 3.5, it
        // has nothing ahead.
        Assert.Contains("hit Target/Target at 0.00,1.00,2.50 normal=0.00,0.00,-1.00 dist=2.50", _world.Type("sc_ray 0 1 0 0 0 1"));
        Assert.Contains("no hit", _world.Type("sc_ray 0 1 4 0 0 1"));
        // Along the ground at a slant it hits far off; up from the ground it hits nothing.
        Assert.Contains("hit Ground/Ground at 25.00,0.00,0.00 normal=0.00,1.00,0.00 dist=25.01", _world.Type("sc_ray 0 0.5 0 1 -0.02 0"));
        Assert.Contains("no hit", _world.Type("sc_ray 0 0 0 0 1 0"));
    }

    [Fact]
    public void InputShowsWhatTheClimbingReads()
    {
        // climbKey=True is expected with V held, so V is the climb key under this config;
        // vertical=0.50 echoes the axis set here.
        Input.SetKey(KeyCode.V, true);
        Input.SetAxis("Vertical", 0.5f);
        string said = _world.Type("sc_input");
        Assert.Contains("menu=False inventory=False console=False textInput=False minimap=False chat=False store=False freefly=False", said);
        Assert.Contains("takeInput=True climbKey=True vertical=0.50 climbing=False", said);
    }

    [Fact]
    public void UnchatTakesTheFocusOffTheChat()
    {
        // Holding Return for one frame (0.02 s rounds to one 60 Hz step) lets the chat's Update
        // focus its text box, which turns takeInput off; sc_unchat must clear that focus and give
        // input back.
        Input.SetKey(KeyCode.Return, true);
        _world.Run(0.02f);
        Assert.Contains("takeInput=False", _world.Type("sc_input"));
        Assert.Contains("chat focus=False", _world.Type("sc_unchat"));
        Assert.Contains("takeInput=True", _world.Type("sc_input"));
    }

    [Fact]
    public void AnimShowsTheLayersAndTheirClips()
    {
        string said = _world.Type("sc_anim");
        Assert.Contains("layer 0 (Base Layer) weight=1.00 speed=1.00 loop=True time=0.00 length=2.50s clips: Idle(1.00,2.50s)", said);
        Assert.Contains("layer 1 (Upper body) weight=0.00", said);
    }

    [Fact]
    public void AnimParamsShowsOnlyTheNonZeroParameters()
    {
        // Only forward_speed is set; sideway_speed stays zero and so must not be listed.
        _world.Animator.SetFloat("forward_speed", 1.5f);
        string said = _world.Type("sc_animparams");
        Assert.Contains("forward_speed=1.5 onGround=True", said);
        Assert.DoesNotContain("sideway_speed", said);
    }

    [Fact]
    public void ApiListsTheMatchingMembersOfAType()
    {
        Assert.Contains("Boolean TakeInput()", _world.Type("sc_api Player TakeInput"));
        Assert.Contains("no such type", _world.Type("sc_api NoSuchThing"));
    }

    [Fact]
    public void FieldReadsThePlayersAndTheCamerasFields()
    {
        // A two-element array with one null slot: the field dump must print the length and write
        // null for the empty slot.
        _world.Player.m_defaultItems = new[] { ZNetScene.instance!.GetPrefab("woodwall")!, null! };
        string said = _world.Type("sc_field m_maxPlaceDistance m_defaultItems cam.m_fov m_nothing");
        Assert.Contains("m_maxPlaceDistance=5", said);
        Assert.Contains("m_defaultItems=[2: woodwall, null]", said);
        Assert.Contains("cam.m_fov=65", said);
        Assert.Contains("m_nothing: no such field", said);
    }

    [Fact]
    public void SkillShowsTheClimbingSkillOpensTheSkillsPageAndSaves()
    {
        Assert.Contains("climbing skill: not in the list (3 skills) name=[skill_1879153461]", _world.Type("sc_skill"));
        _world.Type("sc_skill show");
        Assert.True(InventoryGui.IsVisible() && InventoryGui.instance!.m_skillsOpen);
        _world.Type("sc_skill save");
        // The save writes the player's profile to Stranger.fch in the working directory, which
        // World made a fresh temp directory.
        Assert.Contains("Swords 12 0", File.ReadAllLines("Stranger.fch"));
    }

    [Fact]
    public void GrabSavesTheNextFramesAsPictures()
    {
        // 0.1 s runs six frames, but only the two asked for may be saved; the four bytes checked
        // are the PNG file signature.
        Assert.Contains("grabbing 2 frames to grabs", _world.Type("sc_grab 2 grabs"));
        _world.Run(0.1f);
        string[] files = Directory.GetFiles("grabs", "*.png");
        Assert.Equal(2, files.Length);
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, File.ReadAllBytes(files[0]).Take(4));
    }

    [Fact]
    public void TraceLogsTheHeaderAndOneLineAFrame()
    {
        _world.Type("sc_trace 3");
        _world.Run(0.1f);
        Assert.Contains("[trace] animator updateMode=Normal culling=AlwaysAnimate rigidbody interpolation=None fixedDelta=0.02", _world.Log);
        // Six frames run, yet exactly three per-frame trace lines must appear.
        Assert.Equal(3, Regex.Matches(_world.Log, @"\[trace\] f=").Count);
    }

    [Fact]
    public void IlShowsTheCallsOfAGameMethod()
    {
        Assert.Matches(@"TakeInput: call:Menu\.IsVisible.*call:GameCamera\.InFreeFly", _world.Type("sc_il Player TakeInput"));
    }

    [Fact]
    public void FindLocFindsTheNearestLocations()
    {
        ZoneSystem.instance!.RegisterLocation(new ZoneSystem.ZoneLocation { m_prefabName = "Crypt2" }, new Vector3(30f, 0f, 40f));
        // (30, 0, 40) lies 50 from the origin by a 3-4-5 triangle, and the lower-case query still
        // finds Crypt2.
        Assert.Contains("Crypt2 at 30.00,0.00,40.00 dist=50", _world.Type("sc_findloc crypt"));
        Assert.Contains("none", _world.Type("sc_findloc castle"));
    }

    [Fact]
    public void PlacePutsAPieceAndClearRemovesIt()
    {
        // A woodwall placed at (3, 0, 0) spans x 2 to 4, y 0 to 2 and z ±0.1, so the given
        // position is its bottom centre.
        Assert.Contains("placed woodwall min=2.00,0.00,-0.10 max=4.00,2.00,0.10", _world.Type("sc_place woodwall 3 0 0"));
        Assert.Contains("not found or no position", _world.Type("sc_place nothing 1 2 3"));
        Assert.Contains("woodwall(Clone)", _world.Type("sc_near"));
        _world.Type("sc_place clear");
        // One frame passes before the check, so a removal that Destroy defers to the frame's end
        // has taken place.
        _world.Run(0.02f);
        Assert.DoesNotContain("woodwall", _world.Type("sc_near"));
    }
}
