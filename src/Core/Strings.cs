/*
 * Returns interface text for the current language from a fixed table. Each key maps to a
 * three-element array whose positions match the UiLanguage numeric values. An unknown key is
 * returned unchanged, so missing entries show their key instead of throwing.
 */
namespace Simul.Core;
public sealed class Strings
{
    public UiLanguage Language { get; set; } = Languages.DetectUiLanguage(null);
    /// <summary>
    /// Indexes the array with the enum's integer value, so every entry needs all three translations
    /// in enum order.
    /// </summary>
    public string this[string key] => _values.TryGetValue(key,out var v)?v[(int)Language]:key;
    public int Count => _values.Count;
    /// <summary>
    /// Each array is ordered simplified Chinese, traditional Chinese, English. The "Remaining"
    /// entries keep a {0} placeholder for a format argument.
    /// </summary>
    private readonly Dictionary<string,string[]> _values=new()
    {
        ["Listen"]=["听","聽","Listen"],["Speak"]=["替我说","替我說","Speak For Me"],
        ["ComputerAudio"]=["电脑声音","電腦聲音","Computer Audio"],["Microphone"]=["麦克风","麥克風","Microphone"],
        ["Source"]=["对方说","對方說","Source"],["Target"]=["翻成","翻成","Translate to"],
        ["PlayTo"]=["念给","唸給","Play To"],["Start"]=["开始","開始","Start"],["Stop"]=["停止","停止","Stop"],
        ["Models"]=["离线模型","離線模型","Offline Models"],["Screen"]=["截图翻译","截圖翻譯","Screen & Image"],
        ["Unlock"]=["永久解锁","永久解鎖","Lifetime Unlock"],["Original"]=["原文","原文","Original"],
        ["Ready"]=["已就绪 · 纯本机运行","已就緒 · 純本機運行","Ready · On-device only"],
        ["Remaining"]=["今日剩余 {0} 分钟","今日剩餘 {0} 分鐘","{0} free minutes left today"],
        ["Offline"]=["本机离线神经网络引擎","本機離線神經網路引擎","Local Neural Engine"],
        ["Close"]=["关闭","關閉","Close"],["Capture"]=["框选屏幕","框選螢幕","Capture Region"],
        ["ChooseImage"]=["选择图片","選擇圖片","Choose Image"],["Activated"]=["已永久解锁","已永久解鎖","Lifetime access enabled"]
    };
}
