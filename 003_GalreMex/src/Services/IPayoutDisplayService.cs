using GalreMex.ViewModels;
using System.Collections.ObjectModel;

namespace GalreMex.Services;

/// <summary>
/// 配当表示のパース処理を担うサービスインターフェース
/// </summary>
public interface IPayoutDisplayService
{
    /// <summary>単勝・複勝を含む基本配当をパースします</summary>
    void ParsePayoutTanshoFukusho(string data, int entrySize, int kumibanSize,
        int haraimodoshiSize, int popularitySize,
        ObservableCollection<PayoutDisplayItem> list);

    /// <summary>枠連配当をパースします</summary>
    void ParsePayoutWakuren(string data, int entrySize, int kumibanSize,
        int haraimodoshiSize, int popularitySize,
        ObservableCollection<PayoutDisplayItem> list);

    /// <summary>馬連・ワイド・馬単配当をパースします（2頭組み合わせ）</summary>
    void ParsePayoutUmarenUmatan(string data, int entrySize, int kumibanSize,
        int haraimodoshiSize, int popularitySize,
        ObservableCollection<PayoutDisplayItem> list, string separator);

    /// <summary>三連複・三連単配当をパースします（3頭組み合わせ）</summary>
    void ParsePayoutSanren(string data, int entrySize, int kumibanSize,
        int haraimodoshiSize, int popularitySize,
        ObservableCollection<PayoutDisplayItem> list, string separator);
}
