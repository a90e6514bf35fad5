using JvLinkWrapper.Models;
using GalreMex.ViewModels;
using System.Collections.Generic;

namespace GalreMex.Services;

/// <summary>
/// オッズレコードから表示用オッズリストを作成するサービスインターフェース
/// </summary>
public interface IOddsListBuilder
{
    /// <summary>単勝リストを構築します</summary>
    IList<OddsDisplayItem> BuildTanshoList(O1 o1);

    /// <summary>複勝リストを構築します</summary>
    IList<OddsDisplayItem> BuildFukushoList(O1 o1);

    /// <summary>枠連リストを構築します</summary>
    IList<OddsDisplayItem> BuildWakurenList(O1 o1);

    /// <summary>馬連リストを構築します</summary>
    IList<OddsDisplayItem> BuildUmarenList(O2 o2);

    /// <summary>ワイドリストを構築します</summary>
    IList<OddsDisplayItem> BuildWideList(O3 o3);

    /// <summary>馬単リストを構築します</summary>
    IList<OddsDisplayItem> BuildUmatanList(O4 o4);

    /// <summary>三連複リストを構築します</summary>
    IList<OddsDisplayItem> BuildSanrenpukuList(O5 o5);

    /// <summary>三連単リストを構築します</summary>
    IList<OddsDisplayItem> BuildSanrentanList(O6 o6);
}
