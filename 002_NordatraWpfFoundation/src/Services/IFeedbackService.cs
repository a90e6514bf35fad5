using System.Threading.Tasks;

namespace Nordatra.WpfFoundation.Services;

/// <summary>フィードバック送信を担当するサービスの契約。</summary>
public interface IFeedbackService
{
    /// <summary>フィードバックを送信する。</summary>
    /// <param name="category">カテゴリ。</param>
    /// <param name="content">本文。</param>
    /// <param name="name">名前。</param>
    /// <param name="contact">連絡先。</param>
    Task<bool> SendFeedbackAsync(string category, string content, string name, string contact);
}
