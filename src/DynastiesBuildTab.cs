/*
 * Adds a separate Dynasties build category and menu tab for pieces whose object name starts with
 * Dynasties_. Configure runs before each PieceTable.UpdateAvailable: it picks or reuses a category
 * number, moves those pieces into it and grows the table's per-category storage to fit. The
 * postfix then also lists pieces from the All category there. Two UI prefixes clone existing
 * buttons, one to add a tab to the advanced build menu and one to grow the HUD's category tabs to
 * the table's category count.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using HarmonyLib; using UnityEngine; using UnityEngine.UI;
namespace ZalvaTor {
 internal static class DynastiesBuildTab {
  /// <summary>
  /// Category starts at 10 and is replaced by Configure; Lists reads the table's private
  /// per-category piece lists through reflection.
  /// </summary>
  internal const string Label="Dynasties"; internal static Piece.PieceCategory Category{get;private set;}=(Piece.PieceCategory)10; static readonly FieldInfo Lists=AccessTools.Field(typeof(PieceTable),"m_availablePiecesByCategory");
  internal static bool Own(GameObject go)=>go && go.name.StartsWith("Dynasties_",StringComparison.Ordinal) && go.GetComponent<Piece>();
  /// <summary>
  /// A table without own pieces is left untouched; when the label already exists, its paired
  /// category is reused so repeated calls add no second entry.
  /// </summary>
  internal static void Configure(PieceTable table){ if(!table || !table.m_pieces.Any(Own)) return; int old=table.m_categoryLabels.IndexOf(Label); if(old>=0 && old<table.m_categories.Count) Category=table.m_categories[old];
   else { var used=new HashSet<int>(table.m_categories.Select(c=>(int)c).Concat(table.m_pieces.Where(go=>go && !Own(go) && go.GetComponent<Piece>()).Select(go=>(int)go.GetComponent<Piece>().m_category))); int free=10; while(used.Contains(free) || free==(int)Piece.PieceCategory.All) free++; Category=(Piece.PieceCategory)free; table.m_categories.Add(Category); table.m_categoryLabels.Add(Label); }
   foreach(var piece in table.m_pieces.Where(Own)) piece.GetComponent<Piece>().m_category=Category;
   // The lists and both selection arrays are indexed by category number, so each must reach
   // Category+1 entries.
   int count=(int)Category+1; object raw=Lists.GetValue(table); var lists=(List<List<Piece>>)raw; while(lists.Count<count) lists.Add(new List<Piece>()); if(table.m_selectedPiece.Length<count) Array.Resize(ref table.m_selectedPiece,count); if(table.m_lastSelectedPiece.Length<count) Array.Resize(ref table.m_lastSelectedPiece,count); }
  sealed class DynastiesList:IPieceList { public string DisplayName=>Label; public bool ShowTags=>false; public bool CanCustomizeTags=>false; public int TagCount=>0; public int TagSeparatorIndex=>-1; public string GetTagDisplayName(int index)=>Label; public int GetTagIdByIndex(int index)=>-1; public void UpdateAvailableTags(PieceTable table){}
   /// <summary>
   /// The tag id is ignored: every available own piece is listed, ordered by name with ordinal
   /// comparison.
   /// </summary>
   public void GetAvailablePiecesWithTag(int tagId,PieceTable table,IList<Piece> resultOut){foreach(var p in table.m_availablePieces.Where(p=>p && Own(p.gameObject)).OrderBy(p=>p.m_name,StringComparer.Ordinal)) resultOut.Add(p);}
  }
  [HarmonyPatch(typeof(PieceTable),"UpdateAvailable")] static class Available { static void Prefix(PieceTable __instance)=>Configure(__instance);
   /// <summary>
   /// Pieces marked All are also added to the Dynasties list, and Contains prevents duplicates
   /// across repeated updates.
   /// </summary>
   static void Postfix(PieceTable __instance){ if(!__instance.m_categoryLabels.Contains(Label)) return; var lists=(List<List<Piece>>)Lists.GetValue(__instance); foreach(var piece in __instance.m_availablePieces.Where(p=>p && p.m_category==Piece.PieceCategory.All)) if(!lists[(int)Category].Contains(piece)) lists[(int)Category].Add(piece); }} 
  /// <summary>
  /// The tab is created once, detected by a DynastiesList already present. Without a layout group
  /// it is placed one step past the last button, using the gap between the last two. Its click
  /// selects the list at the index it was added under.
  /// </summary>
  [HarmonyPatch(typeof(BuildUi),"OpenBuildMenu")] static class AdvancedTab { static void Prefix(BuildUi __instance){ var lists=(List<IPieceList>)AccessTools.Field(typeof(BuildUi),"m_pieceLists").GetValue(__instance); var buttons=(List<Button>)AccessTools.Field(typeof(BuildUi),"m_tabButtons").GetValue(__instance); var handler=(TabHandler)AccessTools.Field(typeof(BuildUi),"m_tabHandler").GetValue(__instance); int index=lists.FindIndex(l=>l is DynastiesList); if(index<0){index=lists.Count; var source=buttons[buttons.Count-1]; var button=UnityEngine.Object.Instantiate(source,source.transform.parent,false); button.name="DynastiesBuildTab"; var rect=(RectTransform)button.transform; var sourceRect=(RectTransform)source.transform; if(!sourceRect.parent.GetComponent<LayoutGroup>()) rect.anchoredPosition=sourceRect.anchoredPosition+(sourceRect.anchoredPosition-((RectTransform)buttons[buttons.Count-2].transform).anchoredPosition); foreach(var text in button.GetComponentsInChildren<TMPro.TMP_Text>(true)) text.text=Label; button.onClick=new Button.ButtonClickedEvent(); int selected=index; button.onClick.AddListener(()=>__instance.SelectPieceList(selected)); buttons.Add(button); lists.Add(new DynastiesList()); handler.m_tabs.Add(new TabHandler.Tab{m_button=button,m_onClick=new UnityEngine.Events.UnityEvent()});}
    // Visibility is rechecked on each open against the current build tool, since the tab itself is
    // created only once.
    var table=Player.m_localPlayer.GetBuildTool(); bool visible=table && table.m_pieces.Any(Own); buttons[index].gameObject.SetActive(visible); buttons[index].interactable=true; handler.m_tabs[index].m_button=visible?buttons[index]:null;}}
  [HarmonyPatch(typeof(Hud),"UpdateBuild")] static class Tabs { static void Prefix(Hud __instance,Player player){
   // The build table is read from a private Player field; only tables that Configure has labelled
   // get extra tabs.
   if(!player || !player.InPlaceMode()) return; var table=(PieceTable)AccessTools.Field(typeof(Player),"m_buildPieces").GetValue(player); if(!table || !table.m_categoryLabels.Contains(Label)) return;
   // Each missing tab clones the last one and is offset by the previous gap or, when there is a
   // single tab, by its width plus 5. Its click selects the build category equal to its array
   // position. An empty array stops the growth.
   while(__instance.m_pieceCategoryTabs.Length<table.m_categories.Count){ var tabs=__instance.m_pieceCategoryTabs; if(tabs.Length==0) return; int last=tabs.Length; var source=(RectTransform)tabs[last-1].transform; var tab=UnityEngine.Object.Instantiate(tabs[last-1],source.parent,false); tab.name="DynastiesBuildCategory"; var rect=(RectTransform)tab.transform; if(!source.parent.GetComponent<LayoutGroup>()){var delta=last>1?source.anchoredPosition-((RectTransform)tabs[last-2].transform).anchoredPosition:new Vector2(source.rect.width+5,0); rect.anchoredPosition=source.anchoredPosition+delta;} int category=last; tab.GetComponent<UIInputHandler>().m_onLeftDown=h=>{if(Player.m_localPlayer && Player.m_localPlayer.InPlaceMode()) Player.m_localPlayer.SetBuildCategory(category);}; Array.Resize(ref tabs,last+1); tabs[last]=tab; __instance.m_pieceCategoryTabs=tabs;}
  }}
 }}
