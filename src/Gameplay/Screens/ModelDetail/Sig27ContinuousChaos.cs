/*
 * Runs a three-stage point-cloud puzzle on top of a loaded SIG27 scene. Bind snapshots the camera
 * and input control, reads every point surface into SourceBinding records, and starts stage 0.
 * Each stage swaps that stage's surfaces to chaos shader materials driven by an AnamorphosisTuner.
 * Advance and input events move the tuner, and UpdatePresentation pushes the tuner's angles and
 * score into the camera and the shaders. OnSolved either queues the next stage, which fades in
 * while earlier stages dim to background materials, or restores the scene and hands the camera
 * back to the viewer.
 */
using System; using System.Collections.Generic; using System.Linq; using Godot;
namespace MisaDex.Gameplay.Screens.ModelDetail;
internal sealed class Sig27ContinuousChaos
{
    internal sealed record SourceBinding(int Stage,MeshInstance3D Mesh,int Surface,Transform3D Transform,Material Material,Aabb Aabb,float Transparency,Vector3[] Points,Color[] Colors,Vector3[] WorldPoints);
    const string EnvelopeShaderPath="res://gameplay/screens/model_detail/effects/fourd_clusters/ContinuousClusters.gdshader";
    /// <summary>
    /// _sources holds every captured surface across all three stages. _bindings holds only the
    /// current stage's shader overrides and is cleared between stages.
    /// </summary>
    readonly List<SourceBinding> _sources=[];readonly List<VdeSurfaceBinding> _bindings=[];
    /// <summary>
    /// The original visibility of each stage root, used on restore. Dictionary.Add makes a root
    /// listed under two stages fail the bind.
    /// </summary>
    readonly Dictionary<Node3D,bool> _rootVisibility=[];readonly Dictionary<SourceBinding,BaseMaterial3D> _backgroundMaterials=[];
    /// <summary>
    /// One array of root nodes per stage, filled by CaptureSources and nulled by Unbind.
    /// </summary>
    readonly Node3D?[]?[] _roots=new Node3D[3][];
    readonly VdeEffectDefinition _effect=VdeEffectCatalog.Get(VdeEffectId.FourDClusters);
    StoryModelViewer? _viewer;ModelSceneDefinition? _definition;VdeChaosSettings? _settings;Node3D? _content;Camera3D? _camera;SubViewport? _viewport;Control? _input;AnamorphosisTuner? _tuner;VdePatternSettings _patternSettings;Aabb _sceneBounds,_stageBounds;
    Transform3D _originalCamera,_transitionFrom,_transitionTo;Camera3D.ProjectionType _originalProjection;Control.FocusModeEnum _originalFocusMode;
    float _originalFov,_originalNear,_originalFar,_originalSize,_distance,_presentedDistance,_transitionElapsed,_restSeconds;
    /// <summary>
    /// _pendingStage is -1 when no stage is queued. _touchIndex is -1 when no finger is tracked.
    /// </summary>
    Vector2 _baseAngles,_presentedAngles;int _stage,_completed,_pointCount,_pendingStage=-1,_touchIndex=-1;
    /// <summary>
    /// Counts Bind calls and is never reset, so Reset can tell whether an event handler rebound the
    /// session during its own Bind.
    /// </summary>
    int _bindGeneration;
    bool _ready,_active,_viewing,_returning,_transition,_dragging,_movingSinceTick,_hasCameraSnapshot,_hasInputSnapshot;ulong _lastMotion;
    internal bool IsBound=>_ready;internal bool IsTuning=>_ready&&!_viewing;internal bool ViewingAvailable=>_ready&&_viewing;internal bool PuzzleComplete=>_ready&&_completed==3;
    /// <summary>
    /// Checks run in priority order: not ready, viewing, returning, then a reveal transition or
    /// queued stage count as Acquiring before the tuner's own phase is consulted.
    /// </summary>
    internal VdeChaosPhase Phase=>!_ready?VdeChaosPhase.Idle:_viewing?VdeChaosPhase.Viewing:_returning?VdeChaosPhase.Returning:_transition||_pendingStage>=0?VdeChaosPhase.Acquiring:_tuner!.Phase==AnamorphosisPhase.Resonance?VdeChaosPhase.Resonance:_tuner.Phase==AnamorphosisPhase.Collapsing?VdeChaosPhase.Collapsing:VdeChaosPhase.Chaos;
    internal string StatusText=>Phase switch{VdeChaosPhase.Idle=>"Loading VDE point cloud…",VdeChaosPhase.Viewing=>"SOLVED — rotate / zoom / select",VdeChaosPhase.Returning=>"3/3 RESTORED — returning to scene",VdeChaosPhase.Acquiring=>_pendingStage>=0?$"{_completed}/3 RESTORED — {StageName}":$"SIG27 {_stage+1}/3 — ACQUIRING {StageName}",VdeChaosPhase.Collapsing=>$"SIG27 {_stage+1}/3 — COLLAPSING {StageName}",VdeChaosPhase.Resonance=>$"SIG27 {_stage+1}/3 — {StageName} · fine tune and hold",_=>$"SIG27 {_stage+1}/3 — {StageName} · drag to tune"};
    internal AnamorphosisTuner? Tuner=>_tuner;internal IReadOnlyList<VdeSurfaceBinding> Bindings=>_bindings;internal IReadOnlyList<SourceBinding> Sources=>_sources;
    internal Camera3D? Camera=>_camera;internal SubViewport? Viewport=>_viewport;internal Control? InputSurface=>_input;
    internal Vector3 Center=>_sceneBounds.GetCenter();internal float ModelRadius=>_sceneBounds.Size.Length()*0.5f;internal float Distance=>_distance;internal float FoldDepth=>_patternSettings.FoldDepth;
    internal VdePatternSettings PatternSettings=>_patternSettings;internal int PointCount=>_pointCount;internal int StageIndex=>_stage;internal int CompletedStages=>_completed;internal string StageName=>Sig27CollapseStages.Name(_stage);
    /// <summary>
    /// Setting true only marks a drag. Setting false runs StopGesture, which also clears touch
    /// tracking and the tuner's motion.
    /// </summary>
    internal bool Dragging{get=>_dragging;set{if(value)_dragging=true;else StopGesture();}}
    internal Aabb SceneBounds=>_sceneBounds;internal Aabb StageBounds=>_stageBounds;
    internal bool Transitioning=>_transition;internal int PendingStage=>_pendingStage;
    internal event Action? SessionStarted;internal event Action? StageChanged;internal event Action? PuzzleSolved;internal event Action? ViewingStarted;internal event Action<float>? ScoreChanged;
    /// <summary>
    /// Rejects any scene other than the non-prop SIG27 parent, or any effect other than 4D
    /// Clusters, before touching the viewer.
    /// </summary>
    internal void Bind(StoryModelViewer viewer,ModelSceneDefinition definition,VdeChaosSettings settings){ArgumentNullException.ThrowIfNull(viewer);ArgumentNullException.ThrowIfNull(definition);ArgumentNullException.ThrowIfNull(settings);settings.Validate();if(definition.Id!="story.ch01.signal27"||definition.IsPropOnly||settings.Effect!=VdeEffectId.FourDClusters)throw new ArgumentException("Continuous collapse requires the parent SIG27 scene and 4D Clusters.",nameof(definition));
 // Unbind runs first so a second Bind fully restores the previous session before node lookups
 // replace the references.
 _bindGeneration++;Unbind();_viewer=viewer;_definition=definition;_settings=settings;_camera=viewer.GetNode<Camera3D>("ViewportContainer/Viewport/Camera");_viewport=viewer.GetNode<SubViewport>("ViewportContainer/Viewport");_content=viewer.GetNode<Node3D>("ViewportContainer/Viewport/ContentRoot");_input=viewer.GetNode<Control>("InputSurface");
 // The focus mode is saved before it is forced to All so Unbind can put it back. The scene must
 // reach Overview state or the bind is aborted.
 try{_originalFocusMode=_input.FocusMode;_hasInputSnapshot=true;_input.FocusMode=Control.FocusModeEnum.All;_input.GuiInput+=OnInput;_input.MouseExited+=StopGesture;_input.Resized+=OnResize;_viewer.LoadScene(definition);if(_viewer.InteractionState!=ModelInteractionState.Overview)throw new InvalidOperationException("SIG27 original scene did not load.");
 // The camera looks down -Z, so +Z in its basis points from the scene back toward the camera. Yaw
 // comes from atan2(x, z) and pitch from asin(y). For example, forward (0, 0, 1) gives angles (0,
 // 0).
 _originalCamera=_camera.GlobalTransform;_originalProjection=_camera.Projection;_originalFov=_camera.Fov;_originalNear=_camera.Near;_originalFar=_camera.Far;_originalSize=_camera.Size;_hasCameraSnapshot=true;Vector3 forward=_originalCamera.Basis.Z.Normalized();_baseAngles=new Vector2(Mathf.Atan2(forward.X,forward.Z),Mathf.Asin(forward.Y));_viewer.SetActive(false);CaptureSources();
 // NaN presented values force the first UpdatePresentation to move the camera. After each event,
 // the ready flag and tuner identity are rechecked because a handler may have unbound or rebound
 // the session.
 _completed=0;_pendingStage=-1;_presentedAngles=new Vector2(float.NaN,float.NaN);_presentedDistance=float.NaN;_viewing=_returning=_transition=false;_ready=true;BeginStage(0,false);AnamorphosisTuner? started=_tuner;if(!_ready||started==null)return;SessionStarted?.Invoke();if(!_ready||_tuner!=started)return;GD.Print($"VDE SIG27 continuous: points={_pointCount}, stages=3.");}
 catch{Unbind();throw;}}
    /// <summary>
    /// Walks every MeshInstance3D under each stage root, searching recursively and including
    /// non-owned nodes. Every mesh must be a point cloud.
    /// </summary>
    void CaptureSources(){for(int stage=0;stage<3;stage++){_roots[stage]=Sig27CollapseStages.RootNames(stage).Select(name=>_content!.GetNode<Node3D>(name)).ToArray();foreach(Node3D root in _roots[stage]!){_rootVisibility.Add(root,root.Visible);foreach(MeshInstance3D mesh in root.FindChildren("*","MeshInstance3D",true,false).Cast<MeshInstance3D>()){if(!PointCloudElevationColor.IsPointCloud(mesh.Mesh))throw new InvalidOperationException("Every SIG27 surface must use points.");
 // Each surface must have one color per vertex. World-space points are precomputed with the mesh's
 // transform at capture time, and the stage bounds and scene bounds are built from them.
 for(int surface=0;surface<mesh.Mesh.GetSurfaceCount();surface++){Godot.Collections.Array arrays=mesh.Mesh.SurfaceGetArrays(surface);Vector3[] positions=arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();Color[] colors=arrays[(int)Mesh.ArrayType.Color].AsColorArray();if(positions.Length==0||positions.Length!=colors.Length)throw new InvalidOperationException("SIG27 source point colors are incomplete.");_pointCount+=positions.Length;_sources.Add(new(stage,mesh,surface,mesh.GlobalTransform,mesh.GetSurfaceOverrideMaterial(surface)!,mesh.CustomAabb,mesh.Transparency,positions,colors,positions.Select(v=>mesh.GlobalTransform*v).ToArray()));}}}}
 // Background copies of each override material are dimmed, alpha-blended, drawn without depth
 // writes and at render priority -1, so finished stages sit behind the active stage's points.
 foreach(SourceBinding source in _sources){BaseMaterial3D background=(BaseMaterial3D)source.Material.Duplicate();background.AlbedoColor=BackgroundColor(source);background.Transparency=BaseMaterial3D.TransparencyEnum.Alpha;background.DepthDrawMode=BaseMaterial3D.DepthDrawModeEnum.Disabled;background.RenderPriority=-1;_backgroundMaterials.Add(source,background);}
 // Scene bounds cover stage 0 points only. They start as a zero-size box at the first point and
 // grow to include every point.
 Vector3[] fieldPoints=_sources.Where(s=>s.Stage==0).SelectMany(s=>s.WorldPoints).ToArray();_sceneBounds=new(fieldPoints[0],Vector3.Zero);foreach(Vector3 p in fieldPoints)_sceneBounds=_sceneBounds.Expand(p);}
    /// <summary>
    /// The viewer itself is enabled only in the solved viewing state. While tuning, the viewport
    /// redraws continuously when active and is set to a single update when inactive.
    /// </summary>
    internal void SetActive(bool active){_active=active;if(!_ready)return;_viewer!.SetActive(active&&ViewingAvailable);if(!active)StopGesture();if(!ViewingAvailable)_viewport!.RenderTargetUpdateMode=active&&IsTuning?SubViewport.UpdateMode.Always:SubViewport.UpdateMode.Once;}
    /// <summary>
    /// Bind will raise the generation to exactly current+1. Any different value afterwards means a
    /// handler rebound inside Bind, so the stale active flag is not reapplied. The flag is saved
    /// first because Unbind clears it.
    /// </summary>
    internal void Reset(){if(!_ready)return;StoryModelViewer viewer=_viewer!;ModelSceneDefinition definition=_definition!;VdeChaosSettings settings=_settings!;bool active=_active;int generation=_bindGeneration+1;Bind(viewer,definition,settings);if(_ready&&_bindGeneration==generation)SetActive(active);}
    /// <summary>
    /// The camera transform is read before anything is reset so a reveal can start from where the
    /// previous stage left the view. The previous stage's bindings are restored and the old tuner
    /// detached before the new stage is built.
    /// </summary>
    void BeginStage(int stage,bool reveal){Transform3D currentCamera=_camera!.GlobalTransform;StopGesture();ReleaseBindings();DisconnectTuner();_stage=stage;_pendingStage=-1;SourceBinding[] sources=_sources.Where(s=>s.Stage==stage).ToArray();Vector3[] points=sources.SelectMany(s=>s.WorldPoints).ToArray();_stageBounds=new(points[0],Vector3.Zero);foreach(Vector3 p in points)_stageBounds=_stageBounds.Expand(p);
 // Stage 0 aims at fixed offsets from the original camera angles. Later stages take their target
 // from the current camera direction around the scene centre, with the start offset by a per-stage
 // amount.
 Vector3 direction=(currentCamera.Origin-_sceneBounds.GetCenter()).Normalized();Vector2 target=stage==0?_baseAngles+Sig27CollapseStages.TargetOffset(0)+Sig27CollapseStages.StartOffset(0):new Vector2(Mathf.Atan2(direction.X,direction.Z),Mathf.Asin(direction.Y));Vector2 start=stage==0?_baseAngles+Sig27CollapseStages.TargetOffset(0):target-Sig27CollapseStages.StartOffset(stage);_tuner=new AnamorphosisTuner(start,collapsing:false){CollapseSeconds=_effect.CollapseSeconds,ResonanceDegrees=_settings!.ResonanceDegrees,SnapDegrees=_settings.SnapDegrees};
 // The tuner is dragged by the angle gap divided by its Sensitivity, then its motion is stopped so
 // the stage begins at rest. Stage 0 uses the effect's own shader, and later stages use the
 // envelope shader.
 _tuner.Drag((_tuner.Angles-target)/_tuner.Sensitivity,0.05f);_tuner.StopMotion();_tuner.Solved+=OnSolved;_tuner.ScoreChanged+=ForwardScore;var shader=GD.Load<Shader>(stage==0?_effect.ShaderPath:EnvelopeShaderPath)??throw new InvalidOperationException("SIG27 continuous shader is unavailable.");
 // Bindings are cleared above, so _bindings.Count is this surface's index within the stage when
 // seeding. On a reveal, appearance starts at 0 and Advance fades it to 1.
 foreach(SourceBinding source in sources){ShaderMaterial chaos=new(){Shader=shader};chaos.SetShaderParameter("world_to_local",source.Transform.AffineInverse());chaos.SetShaderParameter("seed",Sig27CollapseStages.Seed(stage));chaos.SetShaderParameter("point_seed",(long)PointSeed(_bindings.Count));chaos.SetShaderParameter("point_pixels",stage==0?2f:3.2f);if(stage>0)chaos.SetShaderParameter("appearance",reveal?0f:1f);_bindings.Add(new(source.Mesh,source.Surface,source.Material,source.Aabb,source.Aabb,chaos));source.Mesh.SetSurfaceOverrideMaterial(source.Surface,chaos);}SetStageVisibility();
 // During a reveal both transition ends equal the current camera, so the camera holds still while
 // the previous stage's background colour is reset to the original albedo, ready to fade to the
 // dimmed colour.
 ReframeStage();UpdatePresentation();if(reveal){_transitionFrom=currentCamera;_transitionTo=currentCamera;_camera.GlobalTransform=currentCamera;_transitionElapsed=0;_transition=true;foreach(SourceBinding old in _sources.Where(s=>s.Stage==_stage-1))_backgroundMaterials[old].AlbedoColor=((BaseMaterial3D)old.Material).AlbedoColor;}
 // StageChanged fires only for stages after 0, since Bind raises SessionStarted for stage 0. The
 // log is skipped if a handler replaced the tuner.
 AnamorphosisTuner loaded=_tuner;if(stage>0)StageChanged?.Invoke();if(!_ready||_tuner!=loaded)return;GD.Print($"VDE SIG27 stage: index={stage+1}, name={StageName}, points={points.Length}, seed={Sig27CollapseStages.Seed(stage)}.");}
    /// <summary>
    /// The cast to uint wraps if the sum is negative or overflows. Surface index 2 yields the stage
    /// seed plus twice the stride.
    /// </summary>
    internal uint PointSeed(int surface)=>(uint)(Sig27CollapseStages.Seed(_stage)+surface*_effect.PointSeedStride);
    /// <summary>
    /// Later stages use an effect box 1.25 times the scene size. The fold depth is capped at 0.45
    /// times the camera distance. Envelope scale maps stage bounds onto the box: scene (10, 10, 10)
    /// over stage (2, 5, 10) gives (5, 2, 1) × 1.25 = (6.25, 2.5, 1.25). Each mesh's custom AABB is
    /// grown by a padding converted to mesh-local units through the largest inverse-basis column
    /// and then tripled-ish by 1.75, so displaced points stay inside the culling bounds.
    /// </summary>
    void ReframeStage(){Vector3 size=_sceneBounds.Size;float aspect=(float)_viewport!.Size.X/Math.Max(_viewport.Size.Y,1);_distance=StoryModelViewer.CalculateCameraPlacement(size,aspect,2.65f).Distance;Vector3 effectBox=size*(_stage==0?1f:1.25f);float largestSide=Math.Max(effectBox.X,Math.Max(effectBox.Y,effectBox.Z));Vector3 center=_sceneBounds.GetCenter();Vector3 referenceCamera=center+AnamorphosisTuner.Direction(_tuner!.TargetAngles)*_distance;float foldDepth=Math.Min(effectBox.Length()*0.45f*_settings!.FourDDepthStrength,_distance*0.45f);_patternSettings=new(referenceCamera,center-effectBox*0.5f,largestSide/Sig27CollapseStages.GridDivisions(_stage),effectBox.Length()*_settings.ScrambleStrength,_distance,_settings.NoiseFrequency/largestSide,(uint)Sig27CollapseStages.Seed(_stage),center,foldDepth,largestSide*_settings.NebulaThickness);_camera!.Projection=Camera3D.ProjectionType.Perspective;_camera.Fov=StoryModelViewer.OverviewFov;_camera.Near=Math.Min(_originalNear,0.01f);_camera.Far=Math.Max(_originalFar,_distance+size.Length()+_patternSettings.Amplitude*2);for(int i=0;i<_bindings.Count;i++){var binding=_bindings[i];var chaos=binding.Chaos;chaos.SetShaderParameter("cloud_center",center);chaos.SetShaderParameter("target_camera",referenceCamera);chaos.SetShaderParameter("grid_origin",_patternSettings.GridOrigin);chaos.SetShaderParameter("cell_size",_patternSettings.CellSize);chaos.SetShaderParameter("noise_scale",_patternSettings.NoiseScale);chaos.SetShaderParameter("amplitude",_patternSettings.Amplitude);chaos.SetShaderParameter("reference_distance",_distance);chaos.SetShaderParameter("fold_depth",foldDepth);if(_stage>0){chaos.SetShaderParameter("source_center",_stageBounds.GetCenter());Vector3 startScale=_sceneBounds.Size/_stageBounds.Size;chaos.SetShaderParameter("envelope_scale",startScale*1.25f);}Basis inverse=binding.Mesh.GlobalTransform.Basis.Inverse();float scaleMax=Math.Max(inverse.X.Length(),Math.Max(inverse.Y.Length(),inverse.Z.Length()));float padding=Math.Max(Math.Max(_patternSettings.Amplitude+size.Length(),0.62f*(_distance+size.Length())),size.Length()*2+foldDepth*1.08f+Mathf.Sqrt(3)*_patternSettings.NebulaThickness)*scaleMax*1.75f;Aabb aabb=binding.Mesh.Mesh!.GetAabb().Grow(padding);_bindings[i]=binding with{ChaosAabb=aabb};binding.Mesh.CustomAabb=aabb;}}
    /// <summary>
    /// Resizing changes the aspect, and so the camera distance. It is ignored while the camera is
    /// owned by the viewer, a transition or a queued stage.
    /// </summary>
    void OnResize(){if(!_ready||_viewing||_transition||_pendingStage>=0)return;ReframeStage();UpdatePresentation();}
    /// <summary>
    /// Frames are capped at 0.05 s, so a 0.65 s transition takes at least 13 ticks. A return
    /// interpolates the camera toward the original view. A reveal fades in the new points while
    /// dimming the previous stage. On completion, a return hands off to FinishViewing and a reveal
    /// reframes.
    /// </summary>
    internal void Advance(float seconds){if(!_ready||!_active||_viewing||seconds<=0||!float.IsFinite(seconds))return;float delta=Math.Min(seconds,0.05f);if(_transition){_transitionElapsed+=delta;float raw=Mathf.Clamp(_transitionElapsed/0.65f,0,1);if(_returning)_camera!.GlobalTransform=_transitionFrom.InterpolateWith(_transitionTo,Mathf.SmoothStep(0,1,raw));else{foreach(VdeSurfaceBinding binding in _bindings)binding.Chaos.SetShaderParameter("appearance",Mathf.SmoothStep(0,1,raw));foreach(SourceBinding source in _sources.Where(s=>s.Stage==_stage-1))_backgroundMaterials[source].AlbedoColor=((BaseMaterial3D)source.Material).AlbedoColor.Lerp(BackgroundColor(source),Mathf.SmoothStep(0,1,raw));}if(raw>=1){_transition=false;if(_returning)FinishViewing();else{ReframeStage();UpdatePresentation();}}return;}
 // A queued stage waits out its rest time first. While the pointer moved fast since the last
 // frame, the tuner's motion is stopped and it is not ticked. After a tick, Solved handlers may
 // have swapped the tuner, so presentation is refreshed only for the same, unsolved tuner.
 if(_pendingStage>=0){_restSeconds-=delta;if(_restSeconds<=0)BeginStage(_pendingStage,true);return;}AnamorphosisTuner tuner=_tuner!;if(_dragging&&_movingSinceTick){_movingSinceTick=false;tuner.StopMotion();UpdatePresentation();return;}_movingSinceTick=false;tuner.Tick(delta,_dragging);if(_ready&&tuner==_tuner&&tuner.Phase!=AnamorphosisPhase.Solved)UpdatePresentation();}
    /// <summary>
    /// The fold weight and 4D rotation both derive from the tuner's current score and its distance
    /// from the target angles.
    /// </summary>
    internal void UpdatePresentation(){if(!_ready||_viewing||_transition||_pendingStage>=0||_returning)return;float fold=PointCloudVdeOperator.FoldWeight(_tuner!.Score);Projection rotation=PointCloudVdeOperator.FoldRotation(PointCloudVdeOperator.FoldAngles(_tuner.Angles,_tuner.TargetAngles,_tuner.Score));
 // The camera is repositioned only when the angles or distance differ from the last presented
 // values, orbiting the pattern centre at _distance.
 if(_tuner.Angles!=_presentedAngles||_distance!=_presentedDistance){_camera!.LookAtFromPosition(_patternSettings.Center+AnamorphosisTuner.Direction(_tuner.Angles)*_distance,_patternSettings.Center,Vector3.Up);_presentedAngles=_tuner.Angles;_presentedDistance=_distance;}
 // Chaos falls from 1 to 0 along a smoothed curve of the collapse progress.
 foreach(VdeSurfaceBinding binding in _bindings){ShaderMaterial chaos=binding.Chaos;chaos.SetShaderParameter("chaos",1-Mathf.SmoothStep(0,1,_tuner.CollapseProgress));chaos.SetShaderParameter("resonance",_tuner.Score);chaos.SetShaderParameter("rotation_4d",rotation);chaos.SetShaderParameter("fold_weight",fold);}
 _viewport!.RenderTargetUpdateMode=SubViewport.UpdateMode.Always;}
    /// <summary>
    /// Presentation is pushed once more before the stage's shader materials are released, which
    /// restores the solved surfaces' original materials. Stages 1 and 2 queue the next stage after
    /// 0.35 s. The third solve restores all sources and starts the 0.65 s return to the original
    /// camera.
    /// </summary>
    void OnSolved(){StopGesture();UpdatePresentation();ReleaseBindings();_completed=_stage+1;GD.Print($"VDE SIG27 collapsed: index={_completed}.");if(_completed<3){_pendingStage=_completed;_restSeconds=.35f;}else{RestoreSources();_transitionFrom=_camera!.GlobalTransform;_transitionTo=_originalCamera;_returning=_transition=true;_transitionElapsed=0;PuzzleSolved?.Invoke();}}
    /// <summary>
    /// Viewing begins only after the camera and materials are back to their originals. The identity
    /// checks stop further work if a handler unbinds or rebinds.
    /// </summary>
    void FinishViewing(){AnamorphosisTuner tuner=_tuner!;RestoreOriginal();ReleaseBackground();_viewing=true;_returning=false;_viewer!.SetActive(_active);if(!_ready||_tuner!=tuner)return;ViewingStarted?.Invoke();if(!_ready||_tuner!=tuner)return;GD.Print("VDE SIG27 solved; original model restored.");}
    /// <summary>
    /// Roots up to the current stage are shown, but only if they were visible originally. Surfaces
    /// of finished stages get their dimmed background materials.
    /// </summary>
    void ForwardScore(float score)=>ScoreChanged?.Invoke(score);void SetStageVisibility(){for(int i=0;i<3;i++)foreach(Node3D root in _roots[i]!)root.Visible=i<=_stage&&_rootVisibility[root];foreach(SourceBinding source in _sources.Where(s=>s.Stage<_stage))source.Mesh.SetSurfaceOverrideMaterial(source.Surface,_backgroundMaterials[source]);}
    /// <summary>
    /// A white albedo (1, 1, 1, 1) becomes (0.4, 0.4, 0.4, 0.8) for stage 0 and (0.75, 0.75, 0.75,
    /// 0.9) for later stages.
    /// </summary>
    static Color BackgroundColor(SourceBinding source)=>((BaseMaterial3D)source.Material).AlbedoColor*(source.Stage==0?new Color(.4f,.4f,.4f,.8f):new Color(.75f,.75f,.75f,.9f));
    /// <summary>
    /// Meshes and roots freed since capture are skipped.
    /// </summary>
    void RestoreSources(){foreach(SourceBinding source in _sources){if(GodotObject.IsInstanceValid(source.Mesh)){source.Mesh.SetSurfaceOverrideMaterial(source.Surface,source.Material);source.Mesh.CustomAabb=source.Aabb;source.Mesh.Transparency=source.Transparency;}}foreach(var entry in _rootVisibility)if(GodotObject.IsInstanceValid(entry.Key))entry.Key.Visible=entry.Value;}
    /// <summary>
    /// The camera is reset only if a snapshot was taken in Bind and the camera still exists.
    /// </summary>
    void RestoreOriginal(){RestoreSources();if(!_hasCameraSnapshot||!GodotObject.IsInstanceValid(_camera))return;_camera.GlobalTransform=_originalCamera;_camera.Projection=_originalProjection;_camera.Fov=_originalFov;_camera.Near=_originalNear;_camera.Far=_originalFar;_camera.Size=_originalSize;}
    /// <summary>
    /// Each chaos material is disposed even when its mesh is gone. The list is cleared so a later
    /// call does nothing.
    /// </summary>
    void ReleaseBindings(){foreach(VdeSurfaceBinding binding in _bindings){if(GodotObject.IsInstanceValid(binding.Mesh)){binding.Mesh.SetSurfaceOverrideMaterial(binding.Surface,binding.Original);binding.Mesh.CustomAabb=binding.OriginalAabb;}binding.Chaos.Dispose();}_bindings.Clear();}
    void ReleaseBackground(){foreach(BaseMaterial3D material in _backgroundMaterials.Values)material.Dispose();_backgroundMaterials.Clear();}
    void DisconnectTuner(){if(_tuner==null)return;_tuner.Solved-=OnSolved;_tuner.ScoreChanged-=ForwardScore;}
    /// <summary>
    /// Input is ignored unless the session is active, its window has focus and the scene is not in
    /// viewing mode. Arrow keys act only while the control has focus and nudge by 3 units, but keys
    /// and pointer events are still consumed during transitions or a collapse, so they do not reach
    /// other handlers.
    /// </summary>
    void OnInput(InputEvent input){if(!_ready||!_active||!_input!.GetWindow().HasFocus()||_viewing)return;if(input is InputEventKey key){if(!key.Pressed||!_input.HasFocus())return;var keyDrag=key.Keycode switch{Key.Left=>new Vector2(-3,0),Key.Right=>new Vector2(3,0),Key.Up=>new Vector2(0,-3),Key.Down=>new Vector2(0,3),_=>Vector2.Zero};if(keyDrag==Vector2.Zero)return;if(!_transition&&_pendingStage<0&&_tuner!.Phase is not(AnamorphosisPhase.Solved or AnamorphosisPhase.Collapsing)){_tuner.Drag(keyDrag,.05f);_tuner.StopMotion();UpdatePresentation();}_input.AcceptEvent();return;}if(_transition||_pendingStage>=0||_tuner!.Phase is AnamorphosisPhase.Solved or AnamorphosisPhase.Collapsing){_input.AcceptEvent();return;}switch(input){case InputEventMouseButton{ButtonIndex:MouseButton.Left}mouse:_dragging=mouse.Pressed;_lastMotion=Time.GetTicksUsec();if(_dragging)_input.GrabFocus();else _tuner.StopMotion();break;
// Mouse motion is ignored while a touch is tracked, so a touch-emulated mouse does not double the
// drag.
case InputEventMouseMotion motion when _dragging&&_touchIndex<0:Drag(motion.Relative);break;
// Only the first finger down is tracked, and other fingers are ignored until it lifts. Releasing
// the finger stops the tuner's motion.
case InputEventScreenTouch touch when _touchIndex<0||touch.Index==_touchIndex:_touchIndex=touch.Pressed?touch.Index:-1;_dragging=touch.Pressed;_lastMotion=Time.GetTicksUsec();if(_dragging)_input.GrabFocus();else _tuner.StopMotion();break;
case InputEventScreenDrag drag when drag.Index==_touchIndex:Drag(drag.Relative);break;}_input.AcceptEvent();}
    /// <summary>
    /// Speed is the angle change over elapsed time, with the time clamped to 1/240–0.1 s to avoid
    /// spikes. For example, a change of 0.01 over 0.02 s gives 0.5, above the 0.15 threshold, so
    /// the tick is marked as moving.
    /// </summary>
    void Drag(Vector2 relative){ulong now=Time.GetTicksUsec();float delta=(now-_lastMotion)/1_000_000f;Vector2 previous=_tuner!.Angles;_tuner.Drag(relative,delta);_movingSinceTick|=(_tuner.Angles-previous).Length()/Mathf.Clamp(delta,1/240f,.1f)>.15f;_lastMotion=now;UpdatePresentation();}void StopGesture(){_dragging=_movingSinceTick=false;_touchIndex=-1;_tuner?.StopMotion();}
    /// <summary>
    /// In viewing mode the camera already belongs to the viewer, so only the sources are restored.
    /// Focus is released if the original mode was None, because such a control could not otherwise
    /// keep focus.
    /// </summary>
    internal void Unbind(){bool restoreOriginal=!_viewing;_ready=false;StopGesture();DisconnectTuner();ReleaseBindings();if(restoreOriginal)RestoreOriginal();else RestoreSources();ReleaseBackground();if(GodotObject.IsInstanceValid(_input)){_input.GuiInput-=OnInput;_input.MouseExited-=StopGesture;_input.Resized-=OnResize;if(_hasInputSnapshot){if(_originalFocusMode==Control.FocusModeEnum.None&&_input.HasFocus())_input.ReleaseFocus();_input.FocusMode=_originalFocusMode;}}
 // The viewer is re-enabled with the current active flag before that flag is cleared.
 // _bindGeneration survives so Reset can still compare it.
 if(GodotObject.IsInstanceValid(_viewer))_viewer.SetActive(_active);_sources.Clear();_rootVisibility.Clear();for(int i=0;i<3;i++)_roots[i]=null;_viewer=null;_definition=null;_settings=null;_content=null;_camera=null;_viewport=null;_input=null;_tuner=null;_hasCameraSnapshot=_hasInputSnapshot=_active=_viewing=_returning=_transition=false;_completed=_pointCount=_stage=0;_pendingStage=-1;}
}
