/*
 * Builds one module's diagnostics card from a UXML template and refreshes it from a Hud22ModuleRow
 * on each Render call. Render writes the texts, colors and visibility, then calls ReserveLayout.
 * ReserveLayout also runs whenever the geometry of the root, module or heading-info element
 * changes. It measures worst-case sample strings so that minimum heights and the action cell size
 * stay fixed while values change. It stores its inputs in layoutKey so an unchanged layout is
 * skipped. The stored row is shared by the restart button, the layout pass and Render.
 */
using System;
using System.Linq;
using ALRALOR.Network.F2;
using ALRALOR.Shared.PowerThermal.Flight;
using UnityEngine;
using UnityEngine.UIElements;
namespace ALRALOR.HUD
{
    public sealed class ModuleDiagnosticsController
    {
        /// <summary>
        /// Joins the reason texts of the limit table entries after the first two, with duplicates
        /// removed; ReserveLayout puts this line into the detail sample so the reserved detail
        /// height fits any cause text.
        /// </summary>
        static readonly string CauseBudget = string.Join(" · ", F2LimitReasonCodes.Table.Skip(2).Select(F2ModulePanelBinding.Reason).Distinct());
        static readonly Color Green = new Color32(151, 189, 118, 255);
        /// <summary>
        /// Unlike the fixed colors, amber comes from the HudPalette resource, loaded once when the
        /// class is first used.
        /// </summary>
        static readonly Color Amber = Resources.Load<HudPalette>("HudPalette").Amber;
        static readonly Color Red = new Color32(255, 130, 115, 255);
        /// <summary>
        /// row is the last rendered row and stays null until the first Render, so layout passes do
        /// nothing before then; layoutKey holds the inputs of the last completed layout pass.
        /// </summary>
        readonly Button action; readonly Label detail; Hud22ModuleRow row; string layoutKey;
        public VisualElement Root { get; }
        /// <summary>
        /// Labels ignore picking so pointer events reach the buttons under them. The restart
        /// callback gets the row id only while the current row allows a restart. The details toggle
        /// reads resolvedStyle, so it flips whatever display the stylesheet actually resolved.
        /// </summary>
        public ModuleDiagnosticsController(VisualTreeAsset template, Action<string> restart){ Root=template.CloneTree(); Hud22Controller.AllowCursorModifier(Root); foreach(var l in Root.Query<Label>().ToList()) l.pickingMode=PickingMode.Ignore; action=Root.Q<Button>("action"); detail=Root.Q<Label>("detail"); action.clicked+=()=>{if(row?.CanRestart==true)restart(row.Id);}; Root.RegisterCallback<GeometryChangedEvent>(_=>ReserveLayout()); Root.Q("module").RegisterCallback<GeometryChangedEvent>(_=>ReserveLayout()); Root.Q("heading-info").RegisterCallback<GeometryChangedEvent>(_=>ReserveLayout()); Root.Q<Button>("details-toggle").clicked+=()=>detail.style.display=detail.resolvedStyle.display==DisplayStyle.Flex?DisplayStyle.None:DisplayStyle.Flex; }
        /// <summary>
        /// The output tag shows only for IDLE or stale rows and gains a STALE suffix; the
        /// diagnostic label keeps the text before the first " · ", with the full text as its
        /// tooltip. The thermal line appears when its ratio is known and either the output ratio is
        /// unknown or the two differ by at least 0.01: thermal 0.80 against output 0.82 shows it,
        /// while 0.80 against 0.805 hides it. When hidden, it holds a no-break space so the line
        /// keeps its height. Red outranks amber on the integrity fill.
        /// </summary>
        public void Render(Hud22ModuleRow value,double now,double alternation){ row=value; Root.Q<Label>("name").text=row.Name; Root.Q<Label>("output-tag").text=row.OutputTag; Root.Q<Label>("output-tag").style.visibility=row.OutputText=="IDLE"||row.IsStale?Visibility.Visible:Visibility.Hidden; Root.Q<Label>("output").text=row.OutputText; var tag=Root.Q<Label>("output-tag"); tag.text += row.IsStale?" · STALE":""; Root.Q<Label>("near").text=row.IsStale?"":row.NearText; Root.Q<Label>("recovery").text=row.Recovery; var diagnostic=row.Diagnostic(now,alternation); Root.Q<Label>("diagnostic").text=diagnostic?.Split(new[]{" · "},StringSplitOptions.None)[0]; Root.Q<Label>("diagnostic").tooltip=diagnostic; detail.text=row.Name+(string.IsNullOrEmpty(row.Detail)?"":"\n"+row.Detail); var thermal=Root.Q<Label>("thermal"); bool tWidened=row.Observation!=null&&!double.IsNaN(row.Observation.ThermalRatio)&&(double.IsNaN(row.Observation.OutputRatio)||Math.Abs(row.Observation.ThermalRatio-row.Observation.OutputRatio)>=.01); thermal.text=tWidened?"THERMAL LIMIT "+F2ShipReadoutModel.Percent(row.Observation.ThermalRatio):"\u00A0"; thermal.style.visibility=tWidened?Visibility.Visible:Visibility.Hidden; var state=row.Panel; Root.Q("square").style.backgroundColor=state==null?Color.gray:state.Square==F2PanelColor.Red?Red:Green; Root.Q("integrity-bar").style.visibility=row.ShowBar?Visibility.Visible:Visibility.Hidden; bool emphasized=row.ShowBar||state!=null&&(state.LowIntegrity||state.Bar==F2PanelColor.Red||state.BarPercent==0); Root.Q<Label>("integrity-label").style.visibility=emphasized?Visibility.Visible:Visibility.Hidden; Root.Q<Label>("integrity-label").text=state==null?"INTEGRITY —":(state.Bar==F2PanelColor.Red?"FAILURE RISK ":"INTEGRITY ")+state.BarPercent+"%"; var fill=Root.Q("integrity-fill"); fill.style.width=Length.Percent(state?.BarPercent??0); fill.style.backgroundColor=state!=null&&state.Bar==F2PanelColor.Red?Red:state?.LowIntegrity==true?Amber:Green; action.text=row.ActionText; action.style.visibility=row.CanRestart?Visibility.Visible:Visibility.Hidden; var state2=Root.Q<Label>("action-state"); state2.text=string.Join(" · ", new[]{row.IsStale?"":row.NearText,row.Recovery,row.CanRestart?"":row.ActionText}.Where(x=>!string.IsNullOrEmpty(x)).Distinct()); state2.style.visibility=Visibility.Visible; action.SetEnabled(row.CanRestart); Root.Q<Label>("diagnostic").text=diagnostic?.Split(new[]{" · "},StringSplitOptions.None)[0]??""; ReserveLayout(); state2.style.top=row.CanRestart?action.MeasureTextSize(row.ActionText,action.contentRect.width,VisualElement.MeasureMode.AtMost,0,VisualElement.MeasureMode.Undefined).y:0; }
        /// <summary>
        /// Returns early until a row exists and module width, font size, output column min width
        /// and heading-info width are all positive, because measuring needs laid-out elements. Each
        /// min height comes from a worst-case sample, such as 100%, the STALE suffix or the longest
        /// state phrases, so values can change without shifting the card. The buttons sit side by
        /// side when the module is at least as wide as both padded captions, each at least 64: with
        /// width 300, DETAILS at 80 and RESTART at 150, the total of 230 fits and the action gets
        /// 220. Otherwise they stack, and the slot adds the 64-high details row.
        /// </summary>
        void ReserveLayout(){ if(row==null) return; var module=Root.Q("module"); var width=module.contentRect.width; var inner=detail.resolvedStyle.fontSize; if(width<=0f||inner<=0f) return; var sample=string.IsNullOrEmpty(row.DetailLayoutText)?string.Join("\n",(row.Detail??"").Split('\n').Take(3)):row.DetailLayoutText; var outputColumn=Root.Q(null,"output-column"); var outputWidth=outputColumn.resolvedStyle.minWidth.value; if(outputWidth<=0)return; outputColumn.style.width=outputColumn.style.maxWidth=outputWidth; var causeWidth=Root.Q("heading-info").contentRect.width; if(causeWidth<=0)return; float Advance(Button label,string text)=>Mathf.Ceil(label.MeasureTextSize(text,0,VisualElement.MeasureMode.Undefined,0,VisualElement.MeasureMode.Undefined).x+label.resolvedStyle.borderLeftWidth+label.resolvedStyle.borderRightWidth+label.resolvedStyle.paddingLeft+label.resolvedStyle.paddingRight); float Rows(Label label,string text){ var contentWidth=Mathf.Max(1f,(label.name=="diagnostic"?causeWidth:label.name=="output-tag"?outputWidth:width)-label.resolvedStyle.marginLeft-label.resolvedStyle.marginRight); return Mathf.Ceil(label.MeasureTextSize(text,contentWidth,VisualElement.MeasureMode.Exactly,0,VisualElement.MeasureMode.Undefined).y)+label.resolvedStyle.paddingTop+label.resolvedStyle.paddingBottom; } void Set(string id,string text){var label=Root.Q<Label>(id);label.style.minHeight=Rows(label,text);} string key=width+"|"+outputWidth+"|"+causeWidth+"|"+inner+"|"+row.Name+"|"+sample+"|"+row.RecoveryLayoutText; if(key==layoutKey)return;layoutKey=key; Set("output-tag",row.OutputTag+" · STALE"); var cause=Root.Q<Label>("diagnostic"); var recoveryRows=(row.RecoveryLayoutText??"").Split('\n'); cause.style.height=Mathf.Ceil(cause.MeasureTextSize("NO DATA",0,VisualElement.MeasureMode.Undefined,0,VisualElement.MeasureMode.Undefined).y); Set("thermal","THERMAL LIMIT 100%"); Set("integrity-label","FAILURE RISK 100%"); detail.style.minHeight=Rows(detail,row.Name+"\n"+sample+"\nFAILURE RISK 100%\nCAPACITY 100% · THERMAL LIMIT 100%\n"+CauseBudget+"\nCOOLDOWN 65534s"+(row.OutputTag=="CAPACITY"?"\nGENERATOR LOAD —":"")); var details=Root.Q<Button>("details-toggle"); float inline=Mathf.Max(64,Advance(details,"DETAILS"))+Mathf.Max(64,Advance(action,"RESTART · 100%")); var slot=Root.Q("context-slot"); bool side=width>=inline; slot.style.flexDirection=side?FlexDirection.Row:FlexDirection.Column; float detailSide=Mathf.Max(64,Advance(details,"DETAILS")); details.style.width=side?detailSide:width; float actionWidth=side?width-detailSide:width; var nearLabel=Root.Q<Label>("action-state"); float Text(string text)=>Mathf.Ceil(nearLabel.MeasureTextSize(text,Mathf.Max(1f,actionWidth),VisualElement.MeasureMode.Exactly,0,VisualElement.MeasureMode.Undefined).y); var rows=recoveryRows.Select(r=>"NEAR HEAT LIMIT · 10 K TO LIMIT · "+r).Concat(new[]{"INOPERABLE · RETRY 100% · 65534s","STARTING · 65534s","FAILED TO START","REQUIRES REPAIR"}); var actionHeight=Mathf.Max(new[]{64f}.Concat(rows.Select(Text)).Max(),action.MeasureTextSize("RESTART 100%",Mathf.Max(1f,actionWidth),VisualElement.MeasureMode.Exactly,0,VisualElement.MeasureMode.Undefined).y+Text("NEAR HEAT LIMIT · 10 K TO LIMIT")); Root.Q("action-cell").style.height=actionHeight;slot.style.height=side?actionHeight:64+actionHeight;details.style.height=64f;action.style.height=actionHeight; }
    }
}
