/*
 * Fills named placeholder elements of a menu tree with generated, non-pickable children that build
 * glows, scanlines, vignettes, gradient bands and dashed borders. Ensure finds each host by name
 * or class and passes it to a builder. Each builder adds a fixed count of elements and varies
 * their opacity, size or position by index. Builders skip hosts that are already populated, so
 * repeated calls add nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
namespace ALRALOR.UI.Menu { internal static class MenuVisualLayers { const int SelectionBands=64,ScrimBands=128,HeaderBands=32,RadialLayers=16,ScanlineCount1080p=360;
 /// <summary>
 /// Each builder for a named element returns on a null host, so absent elements are skipped. The
 /// number passed to each glow is its peak opacity.
 /// </summary>
 public static void Ensure(VisualElement root){ if(root==null) throw new ArgumentNullException(nameof(root)); BuildRadial(root.Q<VisualElement>("BackdropGlowAmber"),.10f); BuildRadial(root.Q<VisualElement>("BackdropGlowTerracotta"),.17f); BuildRadial(root.Q<VisualElement>("BackdropGlowRose"),.06f); BuildRadial(root.Q<VisualElement>("PlanetAmberVolume"),.13f); BuildRadial(root.Q<VisualElement>("PlanetTerracottaVolume"),.10f); BuildRadial(root.Q<VisualElement>("ChildBodyGlowAmber"),.07f); BuildRadial(root.Q<VisualElement>("ChildBodyGlowTerracotta"),.07f); BuildScanlines(root.Q<VisualElement>("MainScanlineLayer")); BuildScanlines(root.Q<VisualElement>("GameScanlineLayer")); BuildVignette(root.Q<VisualElement>("MainVignetteLayer")); BuildScrim(root.Q<VisualElement>("GameMenuScrim")); BuildHeaderGradient(root.Q<VisualElement>("ChildHeaderGradient"));
 // Selection ramps fade from opacity 1 to 0.30, and separators fade to 0.
 foreach(var h in root.Query<VisualElement>(className:"selection-ramp").ToList()) BuildFade(h,SelectionBands,"selection-ramp__band",1,.30f); foreach(var h in Separators(root)) BuildFade(h,SelectionBands,"separator-ramp__band",1,0);
 // Class queries return only elements that exist, so these two builders need no null check.
 foreach(var s in root.Query<VisualElement>(className:"pressed-shadow").ToList()) BuildPressedShadow(s); foreach(var card in root.Query<VisualElement>(className:"mode-item").ToList()) BuildDisabledDash(card); }
 static IEnumerable<VisualElement> Separators(VisualElement root){ var s=root.Q<VisualElement>("ExitSeparator"); var game=root.Q<VisualElement>("GameMenuSeparator"); if(s!=null) yield return s; if(game!=null) yield return game; }
 /// <summary>
 /// Across the bands t runs from 0 to 1. With 64 bands, band 32 gets t≈0.508, which gives a
 /// selection band an opacity of about 0.64.
 /// </summary>
 static void BuildFade(VisualElement host,int count,string className,float from,float to){ if(host==null||host.childCount>0) return; for(int i=0;i<count;i++){float t=i/(count-1f);var e=new VisualElement{pickingMode=PickingMode.Ignore};e.AddToClassList(className);e.style.opacity=Mathf.Lerp(from,to,t);host.Add(e);} }
 /// <summary>
 /// Layers shrink from 100% to 25%, and each is centred by offsetting it half the lost size (the
 /// last layer sits at 37.5%). The weights (i+1)/136 sum to 1 over the 16 layers, so the stacked
 /// opacities at the centre add up to peak.
 /// </summary>
 static void BuildRadial(VisualElement host,float peak){ if(host==null||host.childCount>0) return; for(int i=0;i<RadialLayers;i++){float p=Mathf.Lerp(100,25,i/(RadialLayers-1f));var e=new VisualElement{pickingMode=PickingMode.Ignore};e.AddToClassList("radial-glow__layer");e.style.left=Length.Percent((100-p)*.5f);e.style.top=Length.Percent((100-p)*.5f);e.style.width=Length.Percent(p);e.style.height=Length.Percent(p);e.style.opacity=peak*(i+1)/136f;host.Add(e);} }
 /// <summary>
 /// 360 lines spaced 3 pixels apart span 1080 pixels.
 /// </summary>
 static void BuildScanlines(VisualElement host){ if(host==null||host.childCount>0) return; for(int i=0;i<ScanlineCount1080p;i++){var e=new VisualElement{pickingMode=PickingMode.Ignore};e.AddToClassList("scanline");e.style.top=i*3f;host.Add(e);} }
 /// <summary>
 /// Twelve frames are each inset 9 pixels further (from 0 to 99). Their borders thin from 18 to 4
 /// and their opacity falls from 0.12 to 0.025.
 /// </summary>
 static void BuildVignette(VisualElement host){ if(host==null||host.childCount>0) return; for(int i=0;i<12;i++){var e=new VisualElement{pickingMode=PickingMode.Ignore};e.AddToClassList("vignette-frame");float r=i*9;e.style.left=r;e.style.top=r;e.style.right=r;e.style.bottom=r;float w=Mathf.Lerp(18,4,i/11f);e.style.borderLeftWidth=e.style.borderTopWidth=e.style.borderRightWidth=e.style.borderBottomWidth=w;e.style.opacity=Mathf.Lerp(.12f,.025f,i/11f);host.Add(e);} }
 /// <summary>
 /// Opacity follows three linear segments over g=i/127: from 0.93 to 0.88 by g=0.42, to 0.48 by
 /// 0.74, then to 0.30. For example, band 64 gets about 0.775.
 /// </summary>
 static void BuildScrim(VisualElement host){ if(host==null||host.childCount>0)return; for(int i=0;i<ScrimBands;i++){float g=i/127f,a;if(g<=.42f)a=Mathf.Lerp(.93f,.88f,g/.42f);else if(g<=.74f)a=Mathf.Lerp(.88f,.48f,(g-.42f)/.32f);else a=Mathf.Lerp(.48f,.30f,(g-.74f)/.26f);var e=new VisualElement{pickingMode=PickingMode.Ignore};e.AddToClassList("game-menu-scrim__band");e.style.opacity=a;host.Add(e);} }
 /// <summary>
 /// The bottom's opacity is divided by (1-topAlpha) so that, under the top layer added after it,
 /// the bottom colour shows at 0.85*g. At g=0.5 this is 0.425/0.575≈0.74.
 /// </summary>
 static void BuildHeaderGradient(VisualElement host){ if(host==null||host.childCount>0)return; for(int i=0;i<HeaderBands;i++){float g=i/31f,topAlpha=0.85f*(1-g),bottomAlpha=topAlpha>=1?0:0.85f*g/(1-topAlpha);var band=new VisualElement{pickingMode=PickingMode.Ignore};band.AddToClassList("child-header-gradient__band");var bottom=new VisualElement{pickingMode=PickingMode.Ignore};bottom.AddToClassList("child-header-gradient__bottom");bottom.style.opacity=bottomAlpha;var top=new VisualElement{pickingMode=PickingMode.Ignore};top.AddToClassList("child-header-gradient__top");top.style.opacity=topAlpha;band.Add(bottom);band.Add(top);host.Add(band);} }
 /// <summary>
 /// The shadow fades from opacity 0.34 to 0 over 14 bands.
 /// </summary>
 static void BuildPressedShadow(VisualElement host){ if(host.childCount>0)return; for(int i=0;i<14;i++){var e=new VisualElement{pickingMode=PickingMode.Ignore};e.AddToClassList("pressed-shadow__band");e.style.opacity=Mathf.Lerp(.34f,0,i/13f);host.Add(e);} }
 /// <summary>
 /// 7-pixel dashes every 12 pixels outline an 848 by 118 box, 162 segments in all. Inserting at
 /// index 0 puts them before the card's other children.
 /// </summary>
 static void BuildDisabledDash(VisualElement card){ if(card.Q<VisualElement>(className:"disabled-dash")!=null)return; var h=new VisualElement{pickingMode=PickingMode.Ignore};h.AddToClassList("disabled-dash");for(float x=0;x<848;x+=12){AddDash(h,x,0,7,1);AddDash(h,x,117,7,1);}for(float y=0;y<118;y+=12){AddDash(h,0,y,1,7);AddDash(h,847,y,1,7);}card.Insert(0,h); }
 static void AddDash(VisualElement h,float x,float y,float w,float ht){var s=new VisualElement{pickingMode=PickingMode.Ignore};s.AddToClassList("disabled-dash__segment");s.style.left=x;s.style.top=y;s.style.width=w;s.style.height=ht;h.Add(s);} } }
