/*
 * Supplies the OpenGL view with its shader directory paths and the current tube's control points.
 * While active, it listens to the tube controller and replaces ControlPoints on the UI thread. The
 * new value is the active tube's points, or an empty list when there is no tube.
 */
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;
using Solsarel.Core;
using Solsarel.Core.Files;
using Solsarel.M50.Desktop.Tech;

namespace Solsarel.M50.Desktop.OpenGl;

public class PartGlVm : ViewModelBase
{
	private readonly IFileSystemPathProvider _pathProvider;
	private readonly TubeController _tubeController;

	public string OpenGlShaderDirectoryPath => _pathProvider.GetDeTokenizedPath(_pathProvider.GetDirectory("shaders-gl").Path);
	public string OpenGlEsShaderDirectoryPath => _pathProvider.GetDeTokenizedPath(_pathProvider.GetDirectory("shaders-gles").Path);
	public List<TubeControlPoint> ControlPoints { get; private set; } = new();

	public PartGlVm(IFileSystemPathProvider pathProvider, TubeController tubeController)
	{
		_pathProvider = pathProvider;
		_tubeController = tubeController;
	}

	public override async Task OnActivatedAsync()
	{
		await base.OnActivatedAsync();

		_tubeController.StateChanged += TubeControllerOnStateChanged;
		// Runs the handler once with the current state, so the points load without waiting for the
		// next change.
		TubeControllerOnStateChanged(this, _tubeController.ActiveState);
	}

	public override async Task OnDeactivatedAsync()
	{
		// Activation and deactivation must come in pairs; activating twice subscribes the handler
		// twice, and it then runs twice for each change.
		_tubeController.StateChanged -= TubeControllerOnStateChanged;
		
		await base.OnDeactivatedAsync();
	}

	private void TubeControllerOnStateChanged(object? sender, TubeControllerState e)
	{
		// The tube's own list instance is assigned rather than a copy, so later changes to that
		// list are visible to the view.
		UiThreadHelper.RunOnUiThread(() => { ControlPoints = e.Tube?.ControlPoints ?? new List<TubeControlPoint>(); });
	}
}
