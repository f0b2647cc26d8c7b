using Hellmets.DALVAREX.common.Scripts;
using Hellmets.Host;
using Hellmets.WelriRia.packs.WebDemoAssets.scripts;
using Hellmets.WelriRia.scripts;
using UnityEngine.SceneManagement;

namespace Hellmets.Tests;

// The demo jobs (src/DALVAREX, src/WelriRia) on the host's scenes.
public class DemoTests
{
    /// <summary>
    /// Engine state is static, so each test first empties it and then registers the host's scenes
    /// again.
    /// </summary>
    public DemoTests()
    {
        EngineLoop.Reset();
        HostScenes.RegisterAll();
    }

    /// <summary>
    /// Runs one frame after the load and then hands back the first object of type T.
    /// </summary>
    private static T Load<T>(string scene) where T : Object
    {
        SceneManager.LoadScene(scene);
        EngineLoop.RunFrame();
        return First<T>();
    }

    /// <summary>
    /// Single throws unless exactly one child is active, so every use also checks that only one
    /// effect shows at a time.
    /// </summary>
    private static int ActiveChild(Transform parent) => Enumerable.Range(0, parent.childCount).Single(i => parent.GetChild(i).gameObject.activeSelf);

    [Fact]
    public void ExplosionSwitch_EAndQCycleWithWrap_AndEachPressShakesTheCameraAroundItsRest()
    {
        ExplosionSwitch switcher = Load<ExplosionSwitch>("ExplosionShowcase");
        Transform camera = switcher.cameraShake.transform;
        Assert.Equal(new Vector3(0f, 0f, -10f), camera.localPosition);
        // Rest is z = -10. The switch has four children, so Q from 0 wraps to 3 and E from 3 wraps
        // to 0.
        Assert.Equal(0, ActiveChild(switcher.transform));
        // The last two presses come within one shake: the second one must still end at rest.
        foreach ((KeyCode key, int expected, float wait) in new[] { (KeyCode.Q, 3, 0.3f), (KeyCode.E, 0, 0.05f), (KeyCode.E, 1, 0.3f) })
        {
            Input.PressKey(key);
            EngineLoop.RunFrame();
            Assert.Equal(expected, ActiveChild(switcher.transform));
            Vector3 shaken = camera.localPosition;
            // The shake moves only x and y, each by at most 0.14, and never touches z.
            Assert.True(!shaken.Equals(new Vector3(0f, 0f, -10f)) && Mathf.Abs(shaken.x) <= 0.14f + 1e-5f && Mathf.Abs(shaken.y) <= 0.14f + 1e-5f && shaken.z == -10f);
            EngineLoop.RunSeconds(wait);
        }
        Assert.Equal(new Vector3(0f, 0f, -10f), camera.localPosition);
    }

    [Fact]
    public void ExplosionSwitchAndroid_ClickStepsForwardAndWraps()
    {
        ExplosionSwitchAndroid switcher = Load<ExplosionSwitchAndroid>("OneButtonShowcase");
        foreach (int expected in new[] { 1, 2, 3, 0 })
        {
            Input.ClickMouse(0);
            EngineLoop.RunFrame();
            Assert.Equal(expected, ActiveChild(switcher.transform));
        }
    }

    [Fact]
    public void Quit_EscapeQuits()
    {
        Load<Quit>("Quit");
        Input.PressKey(KeyCode.Q);
        EngineLoop.RunFrame();
        Assert.False(EngineLoop.QuitRequested);
        Input.PressKey(KeyCode.Escape);
        EngineLoop.RunFrame();
        Assert.True(EngineLoop.QuitRequested);
    }

    [Fact]
    public void Rotator_TurnsAboutDownByItsSpeedPerSecond()
    {
        Rotator rotator = Load<Rotator>("Rotator");
        rotator.transform.rotation = Quaternion.identity;
        EngineLoop.RunSeconds(2f);
        Vector3 euler = rotator.transform.eulerAngles;
        // Two seconds turning about down gives -90 degrees, which eulerAngles reports as 270
        // because it lies in [0, 360).
        Assert.InRange(euler.y, 269.9f, 270.1f);
        Assert.True(Mathf.Abs(euler.x) < 0.01f && Mathf.Abs(euler.z) < 0.01f);
    }

    [Fact]
    public void ECdestroyMe_IsDestroyedAfterItsDeathtimer()
    {
        ECdestroyMe effect = Load<ECdestroyMe>("DestroyMe");
        GameObject go = effect.gameObject;
        // Checks 0.1 s either side of deathtimer. A destroyed object converts to false, so
        // Assert.False(go) sees the destruction.
        EngineLoop.RunSeconds(effect.deathtimer - 0.1f);
        Assert.True(go);
        EngineLoop.RunSeconds(0.2f);
        Assert.False(go);
    }

    [Fact]
    public void ECCameraShake_StartedByTheCaller_StaysWithinTheAmountAndReturnsToRest()
    {
        SceneManager.LoadScene("CameraShake");
        Transform camera = First<ECCameraShake>().transform;
        float amount = First<ECCameraShakeCaller>().ProjectileShakeAmount;
        Vector3 rest = camera.localPosition;
        bool moved = false;
        for (int frame = 0; frame < 10; frame++)
        {
            EngineLoop.RunFrame();
            float offset = (camera.localPosition - rest).magnitude;
            Assert.True(offset <= amount + 1e-5f, $"offset {offset} beyond {amount}");
            moved |= offset > 0f;
        }
        Assert.True(moved);
        EngineLoop.RunSeconds(1f);
        // After a second the shake has ended and the camera is back exactly at rest, not merely
        // near it.
        Assert.Equal(rest, camera.localPosition);
    }

    [Fact]
    public void ECCameraShakeProjectile_ShakeCameraSetsTheTrigger()
    {
        ECCameraShakeProjectile projectile = Load<ECCameraShakeProjectile>("ShakeProjectile");
        Animator animator = Camera.main.GetComponent<Animator>();
        Assert.False(animator.GetTrigger("CameraShakeTrigger"));
        projectile.ShakeCamera();
        Assert.True(animator.GetTrigger("CameraShakeTrigger"));
    }
}
