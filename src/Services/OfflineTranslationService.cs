/*
 * Translates text offline between language codes using locally stored ONNX encoder-decoder model
 * packages, with English as the hub: pairs that involve English run one model, and other pairs go
 * through English in two passes. Translate normalizes the codes and picks a route. RunDirect maps
 * each hop to a package folder, checks its files, and lazily builds a NeuralTranslator that is
 * cached by package name until Dispose. Each NeuralTranslator tokenizes with its own
 * UnigramTokenizer, runs the encoder once, then decodes greedily one token at a time.
 * Cantonese-to-Chinese skips the models, and Chinese output can be remapped character by character
 * to Traditional script.
 */
using System.Buffers;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Simul.Services;

public sealed class OfflineTranslationService : IDisposable
{
    /// <summary>
    /// Message for each exception raised when no package covers a pair or its files are absent;
    /// IsOnnxModelAvailable turns those exceptions into false.
    /// </summary>
    public const string MissingPackMessage = "请先在「离线模型」中下载该语言包";
    private readonly string _modelRoot;
    /// <summary>
    /// Keyed by package folder name, so every pair that resolves to the same package shares one
    /// loaded translator.
    /// </summary>
    private readonly Dictionary<string, NeuralTranslator> _translators = new();

    public OfflineTranslationService(string modelRoot) => _modelRoot = modelRoot;

    public string Translate(string text, string source, string target)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        var normalizedSource = Normalize(source);
        var normalizedTarget = Normalize(target);
        // Cantonese into Chinese uses a rule-based converter with no model, so it works with no
        // packages installed; "yue-HK" to "zh-Hant" lands here and then gets Traditional script.
        if (normalizedSource == "yue" && normalizedTarget == "zh")
        {
            var simplified = Core.CantoneseToMandarin.Convert(text);
            return ApplyChineseScript(simplified, target);
        }
        // Equal codes need no model; "zh-Hans" to "zh-Hant" both normalize to "zh", so only the
        // script mapping runs.
        if (normalizedSource == normalizedTarget) return normalizedTarget == "zh" ? ApplyChineseScript(text, target) : text;

        string output;
        if (normalizedSource == "en") output = RunDirect(text, "en", normalizedTarget);
        else if (normalizedTarget == "en") output = RunDirect(text, normalizedSource, "en");
        else
        {
            // Neither side is English, so two hops are needed: "ja" to "fr" runs translate-mul-en,
            // then translate-en-fr on the English result.
            var pivot = RunDirect(text, normalizedSource, "en");
            output = RunDirect(pivot, "en", normalizedTarget);
        }
        // The raw target is passed because the script suffix it carries is dropped by Normalize.
        return normalizedTarget == "zh" ? ApplyChineseScript(output, target) : output;
    }

    private string RunDirect(string text, string source, string target)
    {
        // Arm order matters: ("zh","en") must precede the wildcard or Chinese would use the
        // multilingual package. English into any unlisted language throws the missing-pack
        // message, as does a pair without English.
        var package = (source, target) switch
        {
            ("en", "zh") => "translate-en-zh",
            ("zh", "en") => "translate-zh-en",
            (_, "en") => "translate-mul-en",
            ("en", "ja") => "translate-en-ja",
            ("en", "es") => "translate-en-es",
            ("en", "fr") => "translate-en-fr",
            ("en", "de") => "translate-en-de",
            _ => throw new InvalidOperationException(MissingPackMessage)
        };
        var packageDirectory = Path.Combine(_modelRoot, package);
        // Checking the files first reports a missing pack with the message instead of a file or
        // runtime error; config.json is not checked here and is read by the NeuralTranslator
        // constructor.
        if (!File.Exists(Path.Combine(packageDirectory, "onnx", "encoder_model_quantized.onnx"))
            || !File.Exists(Path.Combine(packageDirectory, "onnx", "decoder_model_quantized.onnx"))
            || !File.Exists(Path.Combine(packageDirectory, "tokenizer.json")))
            throw new InvalidOperationException(MissingPackMessage);
        // Constructing a translator opens two inference sessions, so each one is built once per
        // package and reused.
        if (!_translators.TryGetValue(package, out var translator))
            _translators[package] = translator = new NeuralTranslator(packageDirectory);
        return translator.Translate(text);
    }

    public bool IsOnnxModelAvailable(string source, string target)
    {
        try
        {
            // ResolvePackage throws for unsupported pairs and Normalize throws on a null code; the
            // catch turns both into false.
            var package = ResolvePackage(Normalize(source), Normalize(target));
            var dir = Path.Combine(_modelRoot, package);
            return File.Exists(Path.Combine(dir, "onnx", "encoder_model_quantized.onnx"))
                   && File.Exists(Path.Combine(dir, "onnx", "decoder_model_quantized.onnx"))
                   && File.Exists(Path.Combine(dir, "tokenizer.json"));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Same mapping as the switch in RunDirect, so availability answers match what translation will
    /// try.
    /// </summary>
    private string ResolvePackage(string source, string target) => (source, target) switch
    {
        ("en", "zh") => "translate-en-zh",
        ("zh", "en") => "translate-zh-en",
        (_, "en") => "translate-mul-en",
        ("en", "ja") => "translate-en-ja",
        ("en", "es") => "translate-en-es",
        ("en", "fr") => "translate-en-fr",
        ("en", "de") => "translate-en-de",
        _ => throw new InvalidOperationException(MissingPackMessage)
    };

    /// <summary>
    /// Reduces a code to its primary subtag: "yue-HK" gives "yue", "zh-TW" gives "zh", "PT-BR"
    /// gives "pt".
    /// </summary>
    private static string Normalize(string language)
    {
        if (language.StartsWith("yue", StringComparison.OrdinalIgnoreCase)) return "yue";
        if (language.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) return "zh";
        return language.Split('-')[0].ToLowerInvariant();
    }

    private static string ApplyChineseScript(string value, string target)
    {
        // Only "zh-Hant" (any case) triggers conversion; "zh-TW" or "zh" targets keep the text as
        // produced.
        if (!string.Equals(target, "zh-Hant", StringComparison.OrdinalIgnoreCase)) return value;
        // S and T are parallel tables: the character at index i in S is replaced by the one at
        // index i in T, and characters not in S pass through.
        const string S = "万与专业东丝两严丧个丰临为丽举义乌乐乔习乡书买乱争于亏云亚产亩亲亿仅从仓仪们价众优会伞伟传伤伦体余侠侣侦侧俩债倾偿儿党兰关兴养兽冈册写军农冲决况冻净凉减几凤凭凯击凿划刘则刚创删别刹剂剑剧劝办务动励劳势勋匀区医华协单卖卢卫却厅历厉压厌厕县叁参双发变叙叶号叹吓吗吨听启吴呐呕员呛呜咏咙响哑哒哟唤啧喷团园围国图圆圣场坏块坚坛坝坞坟坠垄垒垦垫垭垱垲埘埙埚堑堕墙壮声壳处备复够头夹夺奋奖奥妆妇妈妩娱婴孙学宁宝实宠审宪宫宽宾对寻导寿将尔尘尝尧尴尸尽层屉届属屡岁岂岗岛岭岳峡峦币帅师帐帘帜带帮庄庆庐库应庙庞废开异弃张弥弦弯弹强归当录彦彻径徕忆忧怀态怂怜总恋恒恳恶恸恹恺恻恼恽悦悬惊惧惨惩惫惯愤愿慑懒戏战户扑执扩扫扬扰抚抛护报担拟拢拣拥拦拧拨择挂挚挛挝挞挟挠挡挣挥挤捞损捡换捣据掳掷掺揽搀搁搂搅搜摄摆摇摊撑撵撷撸撺擞攒敌数斋斗斩断无旧时旷昙显晋晒晓晔晕暂术朴机杀杂权条来杨极构枢枣枪枫柜柠栅标栈栋栏树栖样核根格栾桠桡桥桦桨桩梦检棂椁椟椠椤椭楼榄榇榈榉槛槟横樱橱橹橼檩欢欧歼殁殇残殒殓殚殡殴毁毂毕毙毡毵氇气汇汉汤汹沟没沣沥沦沧沪泞泪泷泸泺泻泼泽洁洒洼浅浆浇浈浊测济浏浑浒浓浔涂涌涡涣涤润涧涨涩淀渊渌渍渐渔渖湾湿溃溅溆溺滞滟滥滦滨滩潆潇潋潜潴澜濑濒灭灯灵灾灿炀炉炖点炼烁烂烛烟烦烧烨烩烫烬热焕焖焘煴爱爷牍牵牺犊状犷犸犹狈狞独狭狮狰狱猎猪猫献獭玛环现玱玺珐珑琐琼瑶电画畅畴疖疗疟疠疡疮疯痈痉痒痖痨痪瘅瘆瘗瘘瘪瘫瘾癞癣皑皱盏盐监盖盘眍眦睁睐睑瞒瞩矫矿码砖砚砾础硅硕确碍碛碱礼祷祸离秃秆种积称秽稳穷窃窍窑窜窝窥竞笃笋笔笺笼笾筑筚筛筝筹签简箓箦箧箨箩箪篑篓篮篱籁籴类粜粝粤粪粮紧絷纠红纤约级纪纫纬纭纯纰纲纳纵纶纷纸纹纺纽线绀绁绂练组绅细织终绉绊绋绍绎经绐绑绒结绕绘给绚绛络绝绞统绠绡绢绣绥绦继绩绪绫续绮绯绰绳维绵绶绷绸综绽绿缀缁缂缃缄缅缆缇缈缉缋缌缎缏缑缒缓缔缕编缗缘缙缚缛缜缝缟缠缡缢缣缤缥缦缧缨缩缪缫缬缭缮缯缰缱缲缳缴缵罢罗罚罴羁翘耸耻聂聋职联聪肃肠肤肮肴肾肿胀胁胆胜胡胧胪胶脉脍脏脐脑脓脚脱脸腊腻腾膑臜舆舰舱艳艺节芜芦苁苇苈苋苌苍苏苹范茎茏茑茔茧荆荐荚荛荜荞荟荠荡荣荤荥荦荧荨荩荪荫荬荭药莅莱莲莳莴莶获莸莹莺莼萝萤营萦萧萨葱蒇蒉蒋蓝蓟蓠蓣蓥蓦蔷蔹蔺蕲蕴薮藓蘖虏虑虚虫虬虮虽虾虿蚀蚁蚂蚕蚝蚬蛊蛎蛏蛮蛰蛱蛲蛳蛴蜕蜗蝇蝈蝉蝎蝼蝾螨蟏衅衔补表衬衮袄袅袜袭装裆裢裣裤裥褛褴见观规觅视觇览觉觊觋觌觎觏觐觑觞触觯誉计订讣认讥讨让讪讫训议讯记讲讳讴讵讶讷许讹论讼讽设访诀证诂诃评诅识诈诉诊诋词诎诏译诒诓诔试诖诗诘诙诚诛诜话诞诟诠诡询诣诤该详诧诨诩诫诬语诮误诰诱诲诳说诵请诸诹诺读诼诽课诿谀谁谂调谄谅谆谈谊谋谍谎谏谐谑谒谓谔谕谖谗谘谙谚谛谜谝谟谠谡谢谣谤谥谦谧谨谩谪谫谬谭谮谯谰谱谲谳谴谵谶谷贝贞负贡财责贤败账货质贩贪贫贬购贮贯贰贱贲贳贴贵贷贸费贺贻贼贽贾贿赀赁赂赃资赅赈赉赊赋赌赍赎赏赐赔赖赘赚赛赞赠赡赢赣赵赶趋趱迹践踊踪蹒蹿躏躯车轧轨轩轫转轭轮软轰轱轲轳轴轵轶轷轸轹轺轻轼载轾轿辀辁辂较辄辅辆辇辈辉辊辋辍辎辏辐辑输辔辕辖辗辘辙辚辞辩辫边辽达迁过迈运还这进远违连迟迩迳迹适选逊递逦逻遗遥邓邝邬邮邻郑郓郦郧酝酱酽酾酿释里鉴銮钆钇针钉钊钋钌钍钎钏钐钒钓钕钗钙钚钛钜钝钞钟钠钡钢钣钤钥钦钧钨钩钪钫钬钭钮钯钰钱钲钳钴钵钶钷钹钺钻钼钽钾铀铁铂铃铄铅铆铈铉铊铋铌铍铎铐铑铒铕铖铗铘铙铛铜铝铞铟铠铡铢铣铤铥铦铧铨铩铪铫铬铭铮铯铰铱铲铳铴银铷铸铹铺铼链铿销锁锂锃锄锅锆锇锈锉锋锌锐锑锒锓锔锕锖锗错锚锛锜锝锞锟锡锢锣锤锥锦锨锩锪锫锬锭键锯锰锱锲锳锴锵锶锷锸锹锺锻锼锽锾锿镀镁镂镃镄镅镆镇镈镉镊镋镌镍镎镏镐镑镒镓镔镕镖镗镘镙镚镛镜镝镞镟镠镡镢镣镤镥镦镧镨镩镪镫镬镭镯镰镱镲镳长门闩闪闫闭问闯闰闱闲闳间闵闶闷闸闹闺闻闼闽闾阀阁阂阃阄阅阆阈阉阊阋阌阍阎阏阐阑阒阔阕阖阗阙阚队阳阴阵阶际陆陇陈陉陕陧陨险随隐隶难雏雠雳雾霁霭靓静面韧韨韩韪韫韬页顶顷项顺须顼顾顿颀颁颂颃预颅领颇颈颉颊颋颌颍颎颏颐频颓颔颖颗题颙颚颛颜额颞颟颠颡颢颤颥颦风飏飐飒飓飔飕飖飘飙飞饥饧饭饮饯饰饱饲饴饵饶饷饺饼饽饿馀馁馃馄馅馆馈馊馋馍馏馐馑馒马驭驮驯驰驱驳驴驶驷驸驹驻驼驽驾驿骀骁骂骄骅骆骇骈骉骊骋验骏骐骑骒骓骖骗骘骚骛骜骝骞骟骠骡骢骤骥骦骧髅髋鬓魇鱼鱿鲁鲂鲃鲅鲆鲇鲈鲋鲍鲎鲐鲑鲒鲔鲕鲚鲛鲜鲞鲟鲠鲡鲢鲣鲤鲥鲦鲧鲨鲩鲫鲭鲮鲰鲱鲲鲳鲴鲵鲶鲷鲸鲹鲺鲻鲼鲽鳀鳁鳂鳃鳄鳅鳆鳇鳈鳉鳊鳋鳌鳍鳎鳏鳐鳑鳒鳓鳔鳕鳖鳗鳘鳙鳛鳜鳝鳞鳟鳠鳡鳢鸟鸠鸡鸢鸣鸥鸦鸨鸩鸪鸫鸬鸭鸯鸱鸲鸳鸵鸶鸷鸸鸹鸺鸻鸽鸾鸿鹁鹂鹃鹄鹅鹆鹇鹈鹉鹊鹋鹌鹎鹏鹑鹕鹗鹘鹚鹛鹜鹞鹟鹠鹡鹢鹣鹤鹥鹦鹧鹨鹩鹪鹫鹬鹭鹰鹱鹳麦麸黄黉黩黾鼋齐齑齿龀龃龄龅龆龇龈龉龊龋龌龙龚龛龟";
        const string T = "萬與專業東絲兩嚴喪個豐臨為麗舉義烏樂喬習鄉書買亂爭於虧雲亞產畝親億僅從倉儀們價眾優會傘偉傳傷倫體餘俠侶偵側倆債傾償兒黨蘭關興養獸岡冊寫軍農衝決況凍淨涼減幾鳳憑凱擊鑿劃劉則剛創刪別剎劑劍劇勸辦務動勵勞勢勳勻區醫華協單賣盧衛卻廳歷厲壓厭廁縣參參雙發變敘葉號嘆嚇嗎噸聽啟吳吶嘔員嗆嗚詠嚨響啞噠喲喚嘖噴團園圍國圖圓聖場壞塊堅壇壩塢墳墜壟壘墾墊埡壋塏塒塤堝塹墮牆壯聲殼處備復夠頭夾奪奮獎奧妝婦媽嫵娛嬰孫學寧寶實寵審憲宮寬賓對尋導壽將爾塵嘗堯尷屍盡層屜屆屬屢歲豈崗島嶺嶽峽巒幣帥師帳簾幟帶幫莊慶廬庫應廟龐廢開異棄張彌弦彎彈強歸當錄彥徹徑徠憶憂懷態慫憐總戀恆懇惡慟懨愷惻惱惲悅懸驚懼慘懲憊慣憤願懾懶戲戰戶撲執擴掃揚擾撫拋護報擔擬攏揀擁攔擰撥擇掛摯攣撾撻挾撓擋掙揮擠撈損撿換搗據擄擲摻攬攙擱摟攪搜攝擺搖攤撐攆擷擼攛擻攢敵數齋鬥斬斷無舊時曠曇顯晉曬曉曄暈暫術樸機殺雜權條來楊極構樞棗槍楓櫃檸柵標棧棟欄樹棲樣核根格欒椏橈橋樺槳樁夢檢欞槨櫝槧欏橢樓欖櫬櫚櫸檻檳橫櫻櫥櫓櫞檁歡歐殲歿殤殘殞殮殫殯毆毀轂畢斃氈毿氌氣匯漢湯洶溝沒灃瀝淪滄滬濘淚瀧瀘濼瀉潑澤潔灑窪淺漿澆湞濁測濟瀏渾滸濃潯塗湧渦渙滌潤澗漲澀澱淵淥漬漸漁瀋灣濕潰濺漵溺滯灩濫灤濱灘瀠瀟瀲潛瀦瀾瀨瀕滅燈靈災燦煬爐燉點煉爍爛燭煙煩燒燁燴燙燼熱煥燜燾熅愛爺牘牽犧犢狀獷獁猶狽獰獨狹獅猙獄獵豬貓獻獺瑪環現瑲璽琺瓏瑣瓊瑤電畫暢疇癤療瘧癘瘍瘡瘋癰痙癢瘂癆瘓癉瘮瘞瘻癟癱癮癩癬皚皺盞鹽監蓋盤瞘眥睜睞瞼瞞矚矯礦碼磚硯礫礎矽碩確礙磧鹼禮禱禍離禿稈種積稱穢穩窮竊竅窯竄窩窺競篤筍筆箋籠籩築篳篩箏籌簽簡籙簀篋籜籮簞簣簍籃籬籟糴類糶糲粵糞糧緊縶糾紅纖約級紀紉緯紜純紕綱納縱綸紛紙紋紡紐線紺紲紱練組紳細織終縐絆紼紹繹經紿綁絨結繞繪給絢絳絡絕絞統綆綃絹繡綏絛繼績緒綾續綺緋綽繩維綿綬繃綢綜綻綠綴緇緙緗緘緬纜緹緲緝繢緦緞緶緱縋緩締縷編緡緣縉縛縟縝縫縞纏縭縊縑繽縹縵縲纓縮繆繅纈繚繕繒繮繾繰繯繳纘罷羅罰羆羈翹聳恥聶聾職聯聰肅腸膚骯餚腎腫脹脅膽勝鬍朧臚膠脈膾髒臍腦膿腳脫臉臘膩騰臏臢輿艦艙艷藝節蕪蘆蓯葦藶莧萇蒼蘇蘋範莖蘢蔦塋繭荊薦莢蕘蓽蕎薈薺蕩榮葷滎犖熒蕁藎蓀蔭蕒葒藥蒞萊蓮蒔萵薟獲蕕瑩鶯蒓蘿螢營縈蕭薩蔥蕆蕢蔣藍薊蘺蕷鎣驀薔蘞藺蘄蘊藪蘚櫱虜慮虛蟲虯蟣雖蝦蠆蝕蟻螞蠶蠔蜆蠱蠣蟶蠻蟄蛺蟯螄蠐蛻蝸蠅蟈蟬蠍螻蠑蟎蠨釁銜補錶襯袞襖裊襪襲裝襠褳襝褲襇褸襤見觀規覓視覘覽覺覬覡覿覦覯覲覷觴觸觶譽計訂訃認譏討讓訕訖訓議訊記講諱謳詎訝訥許訛論訟諷設訪訣證詁訶評詛識詐訴診詆詞詘詔譯詒誆誄試詿詩詰詼誠誅詵話誕詬詮詭詢詣諍該詳詫諢詡誡誣語誚誤誥誘誨誑說誦請諸諏諾讀諑誹課諉諛誰諗調諂諒諄談誼謀諜謊諫諧謔謁謂諤諭諼讒諮諳諺諦謎諞謨讜謖謝謠謗謚謙謐謹謾謫譾謬譚譖譙讕譜譎讞譴讖讖穀貝貞負貢財責賢敗賬貨質販貪貧貶購貯貫貳賤賁貰貼貴貸貿費賀貽賊贄賈賄貲賃賂贓資賅賑賚賒賦賭齎贖賞賜賠賴贅賺賽讚贈贍贏贛趙趕趨趲跡踐踴蹤蹣躥躪軀車軋軌軒軔轉軛輪軟轟軲軻轤軸軹軼軤軫轢軺輕軾載輊轎輈輇輅較輒輔輛輦輩輝輥輞輟輜輳輻輯輸轡轅轄輾轆轍轔辭辯辮邊遼達遷過邁運還這進遠違連遲邇逕跡適選遜遞邐邏遺遙鄧鄺鄔郵鄰鄭鄆酈鄖醞醬釅釃釀釋裡鑒鑾釓釔針釘釗釙釕釷釺釧釤釩釣釹釵鈣鈈鈦鉅鈍鈔鐘鈉鋇鋼鈑鈐鑰欽鈞鎢鉤鈳鈁鈥鉞鈕鈀鈺錢鉦鉗鈷缽鈳鉕鈸鉞鑽鉬鉭鉀鈾鐵鉑鈴鑠鉛鉚鈰鉉鉈鉍鈮鈹鐸銬銠鉺銪鋮鋏鋣鐃鐺銅鋁銱銦鎧鍘銖銑鋌銩銛鏵銓鎩鉿銚鉻銘錚銫鉸銥鏟銃鐋銀銣鑄鐒鋪錸鏈鏗銷鎖鋰鋥鋤鍋鋯鋨鏽銼鋒鋅銳銻鋃鋟鋦錒錆鍺錯錨錛錤鍀錁錕錫錮鑼錘錐錦鍁錈鍃錇錟錠鍵鋸錳錙鍥錸鍇鏘鍶鍔鍤鍬鍾鍛鎪鎝鍰鎄鍍鎂鏤鎡鐨鎇鏌鎮鎛鎘鑷鎊鐫鎳鎿鎦鎬鎊鎰鎵鑌鎔鏢鏜鏝鏍鏰鏞鏡鏑鏃鏇鏐鐔鐝鐐鏷鑥鐓鑭鐠鑹鏹鐙鑊鐳鐲鐮鐿鑔鑣長門閂閃閆閉問闖閏闈閒閎間閔閌悶閘鬧閨聞闥閩閭閥閣閡閫鬮閱閬閾閹閶鬩閿閽閻閼闡闌闃闊闋闔闐闕闞隊陽陰陣階際陸隴陳陘陝隉隕險隨隱隸難雛讎靂霧霽靄靚靜麵韌韍韓韙韞韜頁頂頃項順須頊顧頓頎頒頌頏預顱領頗頸頡頰頲頜潁熲頦頤頻頹頷穎顆題顒顎顓顏額顳顢顛顙顥顫顬顰風颺颭颯颶颸颼颻飄飆飛飢餳飯飲餞飾飽飼飴餌饒餉餃餅餑餓餘餒餜餛餡館饋餿饞饃餾饈饉饅馬馭馱馴馳驅駁驢駛駟駙駒駐駝駑駕驛駘驍罵驕驊駱駭駢驫驪騁驗駿騏騎騍騅驂騙騭騷騖驁騮騫騸驃騾驄驟驥驦驤髏髖鬢魘魚魷魯魴䰾鮁鮊鮎鱸鮒鮑鱟鮐鮭鮚鮪鯕鱭鮫鮮鯗鱘鯁鱺鰱鰹鯉鰣鰷鯀鯊鯇鯽鯖鯪鯫鯡鯤鯧鯝鯢鯰鯛鯨鰺鯔鯔鱝鰈鯷鰛鰵鰓鱷鰍鰒鰉鰶鰱鰱鰠鼇鰭鰨鰥鰩鰟鰤鰳鰾鱈鱉鰻鰵鱅鰼鱖鱔鱗鱒鱯鱤鱧鳥鳩雞鳶鳴鷗鴉鴇鴆鴣鶇鸕鴨鴦鴟鴝鴛鴕鷥鷙鴯鴰鵂鴴鴿鸞鴻鵓鸝鵑鵠鵝鵒鷳鵜鵡鵲鶓鵪鵯鵬鶉鶘鶚鶻鶿鶥鶩鷂鶲鶹鶺鷁鶼鶴鷖鸚鷓鷚鷯鷦鷲鷸鷺鷹鸌鸛麥麩黃黌黷黽黿齊齏齒齔齟齡齙齠齜齦齬齪齲齷龍龔龕龜";
        // The map is rebuilt on every call from the two constant tables.
        var map = new Dictionary<char, char>(S.Length);
        // Math.Min keeps indexing in range if the tables differ in length; a repeated source
        // character keeps its last mapping.
        for (var i = 0; i < Math.Min(S.Length, T.Length); i++) map[S[i]] = T[i];
        // Each character maps to exactly one character, so the result has the input's length and
        // string.Create can fill it directly; the static lambda reads the text and map from the
        // state tuple.
        return string.Create(value.Length, (value, map), static (span, state) =>
        {
            for (int i = 0; i < state.value.Length; i++)
                span[i] = state.map.TryGetValue(state.value[i], out var t) ? t : state.value[i];
        });
    }

    public void Dispose()
    {
        // Releases the native sessions of every cached translator; later calls would rebuild them,
        // since the cache is emptied.
        foreach (var item in _translators.Values) item.Dispose();
        _translators.Clear();
    }

    /// <summary>
    /// Runs one encoder-decoder model pair with greedy decoding; the tokenizer supplies ids in and
    /// text out.
    /// </summary>
    private sealed class NeuralTranslator : IDisposable
    {
        private readonly InferenceSession _encoder;
        private readonly InferenceSession _decoder;
        private readonly UnigramTokenizer _tokenizer;
        /// <summary>
        /// Id fed as the first decoder input; it is removed before decoding to text.
        /// </summary>
        private readonly long _decoderStart;
        /// <summary>
        /// End-of-sequence id, appended to the encoder input and used to stop generation.
        /// </summary>
        private readonly long _eos;

        public NeuralTranslator(string root)
        {
            // The tokenizer and config are read before the sessions open, so a bad file throws
            // before any native session exists to leak.
            _tokenizer = new UnigramTokenizer(Path.Combine(root, "tokenizer.json"));
            using var cfg = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "config.json")));
            _decoderStart = cfg.RootElement.GetProperty("decoder_start_token_id").GetInt64();
            _eos = cfg.RootElement.GetProperty("eos_token_id").GetInt64();
            _encoder = new InferenceSession(Path.Combine(root, "onnx", "encoder_model_quantized.onnx"));
            _decoder = new InferenceSession(Path.Combine(root, "onnx", "decoder_model_quantized.onnx"));
        }
        public string Translate(string text)
        {
            // Input is capped at 510 tokens plus the end marker, so the encoder sees at most 511
            // ids.
            var ids = _tokenizer.Encode(text).Take(510).Append(_eos).ToArray();
            // A single unpadded sequence, so every position is attended.
            var mask = Enumerable.Repeat(1L, ids.Length).ToArray();
            using var encoder = _encoder.Run([
                NamedOnnxValue.CreateFromTensor("input_ids", new DenseTensor<long>(ids, [1, ids.Length])),
                NamedOnnxValue.CreateFromTensor("attention_mask", new DenseTensor<long>(mask, [1, mask.Length]))
            ]);
            // The hidden states are copied out once and reused by every decoder step, because the
            // encoder results are disposed when this method returns.
            var hidden = encoder.First(x => x.Name.Contains("last_hidden_state", StringComparison.OrdinalIgnoreCase));
            var hiddenArray = hidden.AsTensor<float>().ToArray();
            var hiddenDims = hidden.AsTensor<float>().Dimensions.ToArray();
            // Generated ids accumulate here after the start token.
            var final = new List<long> { _decoderStart };
            // At most 128 tokens are generated; there is no cache, so each step reruns the decoder
            // over the whole prefix.
            for (var step = 0; step < 128; step++)
            {
                using var decoder = _decoder.Run([
                    NamedOnnxValue.CreateFromTensor("input_ids", new DenseTensor<long>(final.ToArray(), [1, final.Count])),
                    NamedOnnxValue.CreateFromTensor("encoder_attention_mask", new DenseTensor<long>(mask, [1, mask.Length])),
                    NamedOnnxValue.CreateFromTensor("encoder_hidden_states", new DenseTensor<float>(hiddenArray, hiddenDims))
                ]);
                var logits = decoder.First(x => x.Name.Equals("logits", StringComparison.OrdinalIgnoreCase)).AsTensor<float>();
                var dims = logits.Dimensions.ToArray();
                var vocab = dims[^1];
                // Only the last position's scores matter: for logits of shape [1, 3, V], offset is
                // 2V, the row predicting the fourth token.
                var offset = (dims[^2] - 1) * vocab;
                var values = logits.ToArray();
                var next = 0;
                // Greedy argmax; strict comparison keeps the lowest id on ties.
                for (var i = 1; i < vocab; i++) if (values[offset + i] > values[offset + next]) next = i;
                if (next == _eos) break;
                final.Add(next);
            }
            // Skip(1) drops the start token; the end token was never added.
            return _tokenizer.Decode(final.Skip(1));
        }
        public void Dispose()
        {
            _encoder.Dispose();
            _decoder.Dispose();
        }
    }

    /// <summary>
    /// Segments text into vocabulary pieces by maximizing the summed piece scores, and maps ids
    /// back to text.
    /// </summary>
    private sealed class UnigramTokenizer
    {
        private readonly string[] _tokens;
        private readonly double[] _scores;
        /// <summary>
        /// Candidate token ids grouped by first character, longest pieces first, so Encode only
        /// tries pieces that can start at a given position.
        /// </summary>
        private readonly Dictionary<char, List<int>> _byFirst = new();

        public UnigramTokenizer(string path)
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var vocab = doc.RootElement.GetProperty("model").GetProperty("vocab");
            _tokens = new string[vocab.GetArrayLength()];
            _scores = new double[_tokens.Length];
            var index = 0;
            foreach (var entry in vocab.EnumerateArray())
            {
                _tokens[index] = entry[0].GetString() ?? "";
                _scores[index] = entry[1].GetDouble();
                // Entries at index 0 and 1 and empty pieces are never matched; id 1 is instead
                // emitted for characters no piece covers.
                if (_tokens[index].Length > 0 && index > 1) (_byFirst.TryGetValue(_tokens[index][0], out var list) ? list : _byFirst[_tokens[index][0]] = new()).Add(index);
                index++;
            }
            foreach (var list in _byFirst.Values) list.Sort((a, b) => _tokens[b].Length.CompareTo(_tokens[a].Length));
        }

        public IEnumerable<long> Encode(string text)
        {
            // Whitespace runs collapse to one '▁' marker with one more in front: "hi  there"
            // becomes "▁hi▁there". NFKC folds compatibility forms first.
            var normalized = "▁" + string.Join('▁', text.Normalize(NormalizationForm.FormKC).Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
            // dp[i] is the best total score for segmenting the first i characters; previous and
            // tokenIndex record the last piece of that best path.
            var dp = Enumerable.Repeat(double.NegativeInfinity, normalized.Length + 1).ToArray();
            var previous = Enumerable.Repeat(-1, normalized.Length + 1).ToArray();
            var tokenIndex = Enumerable.Repeat(1, normalized.Length + 1).ToArray();
            dp[0] = 0;
            for (var i = 0; i < normalized.Length; i++)
            {
                // Positions no path reaches cannot start a piece.
                if (double.IsNegativeInfinity(dp[i])) continue;
                var matched = false;
                if (_byFirst.TryGetValue(normalized[i], out var candidates))
                {
                    foreach (var token in candidates)
                    {
                        var piece = _tokens[token];
                        if (i + piece.Length > normalized.Length || !normalized.AsSpan(i, piece.Length).SequenceEqual(piece)) continue;
                        var end = i + piece.Length;
                        var score = dp[i] + _scores[token];
                        if (score > dp[end]) { dp[end] = score; previous[end] = i; tokenIndex[end] = token; }
                        matched = true;
                    }
                }
                // When no piece starts here, one character is consumed as id 1 with a penalty of
                // 100, so the text can still be segmented when the vocabulary lacks a character.
                if (!matched && dp[i] - 100 > dp[i + 1]) { dp[i + 1] = dp[i] - 100; previous[i + 1] = i; tokenIndex[i + 1] = 1; }
            }
            var output = new List<long>();
            // Walks back from the end along previous links, collecting the last piece of each
            // step; reversing yields the ids in order.
            for (var i = normalized.Length; i > 0; )
            {
                if (previous[i] < 0) { output.Add(1); i--; }
                else output.Add(tokenIndex[i]);
                i = previous[i];
            }
            output.Reverse();
            return output;
        }

        public string Decode(IEnumerable<long> ids)
        {
            var builder = new StringBuilder();
            foreach (var id in ids)
                if (id > 1 && id < _tokens.Length && !_tokens[id].StartsWith('<')) builder.Append(_tokens[id]);
            // Word markers become spaces, and Trim removes the one produced by the leading marker.
            return builder.ToString().Replace('▁', ' ').Trim();
        }
    }
}
