/*
 * Draws one annular solar-wind field as two owned child meshes, a gas shell and a glow ring, and
 * schedules a custom URP pass for each camera that can see it. Configure validates the geometry
 * and the wind sample, builds the owned materials and child renderers, then calls Present. Present
 * rebuilds meshes only when the radii change and refills a shared property block with per-frame
 * shader values. A static set of registered renderers is hooked to RenderPipelineManager's begin
 * and end camera events: on begin, each visible renderer creates and enqueues a pass; on end, that
 * camera's passes are disposed. Disable, destroy and Dispose all unregister and release every
 * owned object.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Shared.Fields;
using ALRALOR.Network;
using ALRALOR.Game.SkyV7;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
namespace ALRALOR.Game.Fields{
[DisallowMultipleComponent] public sealed class PlasmaRiverVisualRenderer:MonoBehaviour,IDisposable{
 /// <summary>
 /// Active holds renderers that registered while drawable, and subscribed makes the static camera
 /// callbacks attach once for all instances and detach when the set empties.
 /// </summary>
 static readonly HashSet<PlasmaRiverVisualRenderer> Active=new HashSet<PlasmaRiverVisualRenderer>();static bool subscribed;
 /// <summary>
 /// diagnostics keeps the last logged decision per camera instance ID; invocations holds passes
 /// created during a camera's frame until EndCamera disposes them.
 /// </summary>
 readonly Dictionary<int,string> diagnostics=new Dictionary<int,string>();readonly List<PlasmaRiverDRenderPass> invocations=new List<PlasmaRiverDRenderPass>();
public bool UseParentCoordinates{get;set;}
public bool ExplicitPassEnabled{get;set;}=true;
public PlasmaRiverDRenderOverride DiagnosticRenderOverride{get;set;}
public PlasmaRiverVisualGeometry Geometry{get;private set;}
public double VisualTime{get;private set;}
public PlasmaRiverDRenderDecision LastRenderDecision{get;private set;}
public long ScheduledInvocations{get;private set;}
public int FieldDrawSubmissions{get;private set;}
public int ServiceDrawSubmissions{get;private set;}
public int GasDrawSubmissions{get;private set;}
public int GlowDrawSubmissions{get;private set;}
 /// <summary>
 /// Before Configure builds a mesh these fall back to the legacy values, which are all zero; glow
 /// is counted only when its mesh or material exists.
 /// </summary>
 public int OwnedMeshCount=>mesh==null?LegacyMeshCount:1+(glowMesh==null?0:1);
 /// <summary>
 /// Materials owned by passes that are still live are added to the count.
 /// </summary>
 public int OwnedMaterialCount{get{int n=gas==null?LegacyMaterialCount:1+(glow==null?0:1);foreach(var invocation in invocations)n+=invocation.OwnedMaterialCount;return n;}}
 public int VertexCount=>mesh==null?LegacyVertexCount:mesh.vertexCount+(glowMesh==null?0:glowMesh.vertexCount);
int LegacyMeshCount=>0;
int LegacyMaterialCount=>0;
int LegacyVertexCount=>0;

 public void Configure(EnvironmentDataset source,int index,Shader fireShader,Shader eruptionShader,Texture2D fireSource,bool highQuality,int eventSeed,double time,Shader haloShader=null,bool haloEnabled=true,float transportFactor=1f,bool advectEvents=false,double edgeWidthM=0,bool configCue=false,bool lockTransport=false,FieldState? presentation=null){
  PlasmaRiverVisualEvents.ValidateTime(time);
  PlasmaRiverVisualEnvelope.TransportPhase(time,1,transportFactor);
 // With a presentation, its geometry and edge are checked; otherwise geometry comes from the
 // dataset at this time and the edge from edgeWidthM. These checks run before Dispose, so bad
 // input throws without tearing down the current visual.
 ValidateGeometry(presentation.HasValue?new PlasmaRiverVisualGeometry(presentation.Value):new PlasmaRiverVisualGeometry(FieldGeometrySampler.Geometry(source,index,time)),presentation.HasValue?presentation.Value.Edge:edgeWidthM,configCue);
 F3RingVisualAssets.ValidateGas(fireShader,fireSource);var visualAssets=F3RingVisualAssets.Load();
 // Samples at the mid radius on the +X side of the centre: centre (0,0) with radii 1000 and 3000
 // samples (2000,0). The sample's wind strength becomes peakStrength.
 var g=FieldGeometrySampler.Geometry(source,index,time);var sample=FieldGeometrySampler.Sample(source,index,new EnvironmentQuery(new ALRALOR.Shared.Math.Vector2(g.Center.X+(float)((g.InnerRadiusM+g.OuterRadiusM)*.5),g.Center.Y),time));
 if(sample.Family!=FieldFamily.SolarWind||!sample.Wind.HasValue)throw new ArgumentException("Expected active SolarWind");
 // Dispose releases any earlier build before its state is overwritten.
 Dispose();dataset=source;fieldIndex=index;seed=eventSeed;direction=PlasmaRiverVisualMath.UnityFlowSign(source,index,time);this.transportFactor=transportFactor;this.configCue=configCue;this.lockTransport=lockTransport;edgeWidth=(float)edgeWidthM;peakStrength=(float)sample.Wind.Value.Strength;depthShader=eruptionShader;compositeShader=haloShader;
   try{
  // Both child renderers take the parent's layer and turn off shadows, probes and motion vectors.
  gas=new Material(fireShader){name="RiverD_Gas_Owned",hideFlags=HideFlags.DontSave};gas.SetTexture("_GasMain",fireSource);gas.SetTexture("_GasNoise",visualAssets.Noise);var go=new GameObject("RiverD_Gas"){hideFlags=HideFlags.DontSave,layer=gameObject.layer};go.transform.SetParent(transform,false);go.AddComponent<MeshFilter>();body=go.AddComponent<MeshRenderer>();body.sharedMaterial=gas;body.shadowCastingMode=ShadowCastingMode.Off;body.receiveShadows=false;body.lightProbeUsage=LightProbeUsage.Off;body.reflectionProbeUsage=ReflectionProbeUsage.Off;body.motionVectorGenerationMode=MotionVectorGenerationMode.ForceNoMotion;
  // If any step of the setup throws, the partly built objects are disposed and the exception is
  // rethrown.
  glow=new Material(visualAssets.Glow){name="RiverD_Glow_Owned",hideFlags=HideFlags.DontSave};var go2=new GameObject("RiverD_Glow"){hideFlags=HideFlags.DontSave,layer=gameObject.layer};go2.transform.SetParent(transform,false);go2.AddComponent<MeshFilter>();glowBody=go2.AddComponent<MeshRenderer>();glowBody.sharedMaterial=glow;glowBody.shadowCastingMode=ShadowCastingMode.Off;glowBody.receiveShadows=false;glowBody.lightProbeUsage=LightProbeUsage.Off;glowBody.reflectionProbeUsage=ReflectionProbeUsage.Off;glowBody.motionVectorGenerationMode=MotionVectorGenerationMode.ForceNoMotion;glowEnabled=haloEnabled;block=new MaterialPropertyBlock();visible=true;Present(time,presentation);Register();}catch{Dispose();throw;}}
 /// <summary>
 /// Values beyond float.MaxValue are also rejected, because they are later cast to float.
 /// </summary>
 static bool Finite(double value){return !double.IsNaN(value)&&!double.IsInfinity(value)&&Math.Abs(value)<=3.4028234663852886e38;}
 /// <summary>
 /// Requires 0 &lt; inner &lt; outer. When requireEdge is set, the edge must also be positive and
 /// at most half the ring width: radii 1000 and 3000 allow edges up to 1000.
 /// </summary>
 static void ValidateGeometry(PlasmaRiverVisualGeometry geometry,double edge,bool requireEdge){if(!geometry.IsAnnulus||!Finite(geometry.Center.X)||!Finite(geometry.Center.Y)||!Finite(geometry.InnerRadiusM)||!Finite(geometry.OuterRadiusM)||geometry.InnerRadiusM<=0||geometry.OuterRadiusM<=geometry.InnerRadiusM||!Finite(edge)||(requireEdge&&(edge<=0||edge>(geometry.OuterRadiusM-geometry.InnerRadiusM)*.5)))throw new ArgumentException("Validated annulus and edge required");}
public void Present(double time,FieldState? presentation=null){
  // Returns when hidden, or while the bench is holding and the block already holds values, which
  // freezes the last presented frame.
  PlasmaRiverVisualEvents.ValidateTime(time);if(!visible||(SkyV7DopplerBench.Holding&&!block.isEmpty))return;
 var g=presentation.HasValue?new PlasmaRiverVisualGeometry(presentation.Value):new PlasmaRiverVisualGeometry(FieldGeometrySampler.Geometry(dataset,fieldIndex,time));ValidateGeometry(g,presentation.HasValue?presentation.Value.Edge:edgeWidth,configCue);
 if(presentation.HasValue&&presentation is not {IsFinite:true,Shape:FieldShapeKind.Annulus})throw new ArgumentException("Invalid annulus presentation");
 // Meshes are rebuilt only when the radii change or none exists yet; centre moves are handled by
 // the transform. The new meshes are built before the old ones are destroyed.
 if(mesh==null||g.InnerRadiusM!=Geometry.InnerRadiusM||g.OuterRadiusM!=Geometry.OuterRadiusM){
  // The shell takes the mid radius and the half width: radii 1000 and 3000 give 2000 and 1000.
  var replacement=PlasmaRiverDMesh.BuildShell((float)((g.InnerRadiusM+g.OuterRadiusM)*.5),(float)((g.OuterRadiusM-g.InnerRadiusM)*.5));var replacementGlow=PlasmaRiverDMesh.BuildGlow(g);
  DestroyOwned(mesh);DestroyOwned(glowMesh);mesh=replacement;glowMesh=replacementGlow;body.GetComponent<MeshFilter>().sharedMesh=mesh;glowBody.GetComponent<MeshFilter>().sharedMesh=glowMesh;}
 // Presentation values replace the stored edge and strength and persist into later calls.
 Geometry=g;VisualTime=time;if(presentation.HasValue){edgeWidth=(float)presentation.Value.Edge;peakStrength=(float)presentation.Value.Value;}
 // The block is cleared and fully refilled on each call. The uint cast wraps _Seed into 0..4095,
 // so a seed of -1 gives 4095. _HaloData.y is 1.5 times the ring width: radii 1000 and 3000 give
 // 3000.
 var p=PlaneMapping.PlanePositionToWorld(Geometry.Center.X,Geometry.Center.Y,0);if(UseParentCoordinates)transform.localPosition=p;else transform.position=p;body.gameObject.layer=gameObject.layer;glowBody.gameObject.layer=gameObject.layer;block.Clear();PlasmaRiverVisualPalette.Apply(block);block.SetFloat("_GasTime",(float)time);block.SetFloat("_Seed",(uint)seed%4096u);block.SetFloat("_FlowSign",direction);block.SetFloat("_TransportPhase",(float)PlasmaRiverVisualEnvelope.TransportPhase(PlasmaRiverVisualMath.TransportTime(time,lockTransport),direction,transportFactor));block.SetVector("_RingData",new Vector4((float)((Geometry.InnerRadiusM+Geometry.OuterRadiusM)*.5),(float)((Geometry.OuterRadiusM-Geometry.InnerRadiusM)*.5),0,0));block.SetVector("_CoreCue",new Vector4(configCue?1:0,edgeWidth,peakStrength,peakStrength));block.SetVector("_HaloData",new Vector4((float)((Geometry.InnerRadiusM+Geometry.OuterRadiusM)*.5),(float)(Geometry.OuterRadiusM-Geometry.InnerRadiusM)*1.5f,64,0));block.SetFloat("_HaloStrength",.18f);
 body.SetPropertyBlock(block);glowBody.SetPropertyBlock(block);glowBody.enabled=glowEnabled;
}
/// <summary>
/// The halo shows only when the renderer is visible as well as enabled.
/// </summary>
public void SetHaloVisible(bool enabled){glowEnabled=enabled;if(glowBody!=null)glowBody.enabled=visible&&enabled;}
public bool IsVisibleTo(Camera camera){
 // Rejects cameras that are not Game or SceneView cameras, cameras whose culling mask excludes
 // this layer, and renderers that are hidden or inactive.
 if(camera==null||!ExplicitPassEnabled||!visible||!isActiveAndEnabled||body==null||!body.enabled||!body.gameObject.activeInHierarchy||(camera.cullingMask&(1<<gameObject.layer))==0||(camera.cameraType!=CameraType.Game&&camera.cameraType!=CameraType.SceneView))return false;
 var bounds=body.bounds;
 if(glowEnabled&&glowBody!=null)bounds.Encapsulate(glowBody.bounds);
 // A per-layer cull distance of 0 means no limit; otherwise the distance is measured to the
 // nearest point of the combined bounds.
 float distance=camera.layerCullDistances[gameObject.layer];if(distance>0&&Vector3.Distance(camera.transform.position,bounds.ClosestPoint(camera.transform.position))>distance)
  return false;
 return GeometryUtility.TestPlanesAABB(GeometryUtility.CalculateFrustumPlanes(camera),bounds);
}
 /// <summary>
 /// Each pass gets its own copy of the body's property block with the camera's Doppler bindings
 /// added, so per-camera values never reach the shared block.
 /// </summary>
 public PlasmaRiverDRenderPass CreateInvocation(Camera camera,int width,int height,PlasmaRiverDCapabilities capabilities){
  if(body==null||!visible||!isActiveAndEnabled||camera==null)return null;var projection=camera.projectionMatrix;
  // Orthographic cameras, oblique projections and parent-space placement all count as needing
  // the perspective-frustum path.
  bool perspectiveFrustum=UseParentCoordinates||camera.orthographic||Math.Abs(projection[2,0])>.000001f||Math.Abs(projection[2,1])>.000001f;
  LastRenderDecision=PlasmaRiverDRenderPolicy.Select(capabilities,perspectiveFrustum,width,height,SystemInfo.maxTextureSize,DiagnosticRenderOverride);
  var properties=new MaterialPropertyBlock();body.GetPropertyBlock(properties);DopplerFieldView.Bind(camera,properties);
  var pass=new PlasmaRiverDRenderPass(this,camera,mesh,body.localToWorldMatrix,gas,properties,depthShader,compositeShader,LastRenderDecision,glowEnabled?glowMesh:null,glowEnabled?glow:null);invocations.Add(pass);RecordDecision(camera,pass.Decision,width,height);return pass;
 }
 /// <summary>
 /// Logs only when a camera's message changes, and only in the editor or in debug builds.
 /// </summary>
 internal void RecordDecision(Camera camera,PlasmaRiverDRenderDecision decision,int width,int height){
 LastRenderDecision=decision;var message=decision.Mode+" / "+decision.Reason+" / "+width+"x"+height;
 int key=camera.GetInstanceID();
 if(diagnostics.TryGetValue(key,out string previous)&&previous==message)return;diagnostics[key]=message;if(Application.isEditor||Debug.isDebugBuild)Debug.Log("[RiverD] "+camera.name+": "+message,this);
 }
 internal bool CanDraw=>visible&&isActiveAndEnabled&&body!=null&&body.gameObject.activeInHierarchy;
 /// <summary>
 /// Service draws are counted apart from FieldDrawSubmissions.
 /// </summary>
 internal void DrawIssued(bool service){if(service){ServiceDrawSubmissions++;return;}FieldDrawSubmissions++;GasDrawSubmissions++;}
 internal void GlowDrawIssued(){FieldDrawSubmissions++;GlowDrawSubmissions++;}
  /// <summary>
  /// Renderers that cannot draw are skipped, so OnEnable before Configure registers nothing.
  /// </summary>
  void Register(){if(!CanDraw)return;Active.Add(this);if(subscribed)return;RenderPipelineManager.beginCameraRendering+=BeginCamera;RenderPipelineManager.endCameraRendering+=EndCamera;subscribed=true;}
 void Unregister(){
  Active.Remove(this);UnsubscribeIfIdle();
 }
 static void UnsubscribeIfIdle(){if(Active.Count!=0||!subscribed)return;RenderPipelineManager.beginCameraRendering-=BeginCamera;RenderPipelineManager.endCameraRendering-=EndCamera;subscribed=false;}
 /// <summary>
 /// Unity's overloaded == makes destroyed components compare equal to null; such entries are
 /// removed and their resources released.
 /// </summary>
 static void PruneDestroyedOwners(){if(Active.RemoveWhere(ReleaseDestroyedOwner)>0)UnsubscribeIfIdle();}
 static bool ReleaseDestroyedOwner(PlasmaRiverVisualRenderer owner){
  if(owner!=null) return false;
  // The ?. operator uses a plain reference check, so a destroyed but still-referenced component
  // still releases its resources.
  owner?.ReleaseOwnedResources();
  return true;
 }
 static void BeginCamera(ScriptableRenderContext context,Camera camera){
  PruneDestroyedOwners();
  foreach(var item in Active) if(item.IsVisibleTo(camera)){
   // The target size comes from the camera's target texture when it has one, or else from its
   // scaled pixel size.
   var data=camera.GetUniversalAdditionalCameraData();var capabilities=PlasmaRiverDRenderPass.GetCapabilities(item.gas,item.depthShader,item.compositeShader,camera);RenderTextureDescriptor target=camera.targetTexture!=null?camera.targetTexture.descriptor:new RenderTextureDescriptor(camera.scaledPixelWidth,camera.scaledPixelHeight);
   // When render graph is supported and a star layer is visible, the star-density pass is enqueued
   // before the field pass.
   var pass=item.CreateInvocation(camera,target.width,target.height,capabilities);if(pass!=null){if((capabilities&PlasmaRiverDCapabilities.RenderGraph)!=0&&SkyV7ScreenStars.HasVisibleLayer(camera))pass.EnqueueStarDensity(data.scriptableRenderer);data.scriptableRenderer.EnqueuePass(pass);item.ScheduledInvocations++;}
  }
 }
 static void EndCamera(ScriptableRenderContext context,Camera camera){PruneDestroyedOwners();foreach(var item in Active)item.ReleaseInvocations(camera);}
 /// <summary>
 /// Iterates backwards so that RemoveAt does not skip entries; a null camera releases every pass.
 /// </summary>
 void ReleaseInvocations(Camera camera=null){for(int i=invocations.Count-1;i>=0;i--)if(camera==null||invocations[i].Camera==camera){invocations[i].Dispose();invocations.RemoveAt(i);}}
/// <summary>
/// Unlike Dispose, this keeps the owned objects, but Present returns early because visible stays
/// false until Configure runs again.
/// </summary>
public void ClearField(){Unregister();HideField();}
void HideField(){visible=false;ReleaseInvocations();if(body!=null)body.enabled=false;if(glowBody!=null)glowBody.enabled=false;}
 /// <summary>
 /// GameObjects are deactivated and detached first so they vanish at once, even though Destroy is
 /// deferred in play mode; edit mode uses DestroyImmediate.
 /// </summary>
 internal static void DestroyOwned(UnityEngine.Object item){
 if(item==null)return;
 if(item is GameObject go){go.SetActive(false);go.transform.SetParent(null,false);}
 if(Application.isPlaying)Destroy(item);else DestroyImmediate(item);
}
/// <summary>
/// Every reference is nulled, so a repeated call finds nothing more to release.
/// </summary>
public void Dispose(){Unregister();ReleaseOwnedResources();}
void ReleaseOwnedResources(){
  HideField();diagnostics.Clear();
  if(body!=null)DestroyOwned(body.gameObject);
  if(glowBody!=null)DestroyOwned(glowBody.gameObject);
  DestroyOwned(mesh);DestroyOwned(glowMesh);DestroyOwned(gas);DestroyOwned(glow);
  body=glowBody=null;mesh=glowMesh=null;gas=glow=null;dataset=null;
 }
 /// <summary>
 /// OnDisable disposes fully, so a re-enabled renderer draws nothing until Configure is called
 /// again.
 /// </summary>
 void OnEnable(){Register();}void OnDisable(){Dispose();}void OnDestroy(){Dispose();}
 /// <summary>
 /// direction holds the flow sign from UnityFlowSign and is also passed as the transport-phase
 /// sign.
 /// </summary>
 ALRALOR.Shared.Fields.EnvironmentDataset dataset;int fieldIndex,seed;float direction,transportFactor,edgeWidth,peakStrength;bool visible,configCue,lockTransport,glowEnabled;
  Mesh mesh;Mesh glowMesh;MeshRenderer body,glowBody;Material gas,glow;Shader depthShader,compositeShader;MaterialPropertyBlock block;
}}
