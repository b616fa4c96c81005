/*
 * Checks that PartGlVm takes its control points from TubeController. While active, it picks up the
 * list of each tube that is set. Once deactivated, it keeps the old list when a new tube arrives.
 * A PartVisualizerVm activated after the tube was set fills them on activation. The path provider
 * is an empty library, so these paths must never consult it.
 */
using Avalonia.Headless.XUnit;
using Solsarel.Core.Files;
using Solsarel.M50.Desktop.Geometry;
using Solsarel.M50.Desktop.OpenGl;
using Solsarel.M50.Desktop.Tech;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.Tests.Part;

public class PartViewerTests
{
    [AvaloniaFact]
    public async Task Viewer_control_points_follow_the_part_loaded_in_the_controller()
    {
        using var part = await PartFixture.StartAsync();
        var viewer = new PartGlVm(PartFixture.EmptyLibrary<IFileSystemPathProvider>(), part.TubeController);
        await viewer.OnActivatedAsync();
        var tube = PartFixture.NewTube("Arch", 90);
        tube.ControlPoints.Add(new TubeControlPoint { Index = 0, GeometryType = ControlGeometryType.Start, Position = new Vector3d(0, 0, 0) });
        tube.ControlPoints.Add(new TubeControlPoint { Index = 1, GeometryType = ControlGeometryType.End, Position = new Vector3d(100, 0, 0) });

        await part.TubeController.SetTube(tube);

        // Assert.Same shows that the viewer holds the tube's own list, not a copy.
        Assert.Same(tube.ControlPoints, viewer.ControlPoints);

        await viewer.OnDeactivatedAsync();
        // This tube has no bends and no control points, so any change to the viewer's list would
        // be visible.
        await part.TubeController.SetTube(PartFixture.NewTube("Other"));
        // The list is still the old one, which proves deactivation stopped the viewer following
        // the controller.
        Assert.Same(tube.ControlPoints, viewer.ControlPoints);
    }

    [AvaloniaFact]
    public async Task Activating_the_viewer_fills_its_control_points_from_the_loaded_part()
    {
        using var part = await PartFixture.StartAsync();
        var tube = PartFixture.NewTube("Arch", 90);
        tube.ControlPoints.Add(new TubeControlPoint { Index = 0, GeometryType = ControlGeometryType.Start, Position = new Vector3d(1, 0, 0) });
        tube.ControlPoints.Add(new TubeControlPoint { Index = 1, GeometryType = ControlGeometryType.BendInside, Position = new Vector3d(1, 1, 0) });
        tube.ControlPoints.Add(new TubeControlPoint { Index = 2, GeometryType = ControlGeometryType.End, Position = new Vector3d(0, 1, 1) });
        await part.TubeController.SetTube(tube);
        // The viewer is built after SetTube, so only its activation can have filled the control
        // points.
        var viewer = new PartVisualizerVm(new PartGlVm(PartFixture.EmptyLibrary<IFileSystemPathProvider>(), part.TubeController));

        await viewer.OnActivatedAsync();

        Assert.Same(tube.ControlPoints, viewer.PartGlVm.ControlPoints);
    }
}
