// Cantonese to Mandarin rules, read as data by CantoneseToMandarin.LoadRules (embedded as
// Simul.CantoneseRules.swift). Sources are written as the text stands after the converter's
// traditional-to-simplified pass. Phrases apply longest first, then single characters, then the
// cleanup pairs, which undo over-conversions the earlier passes make.
enum CantoneseRules {
    private static let phraseRules: [(String, String)] = [
        ("佢哋", "他们"), ("我哋", "我们"), ("你哋", "你们"), ("喺度", "正在"), ("倾紧", "聊"),
        ("倾偈", "聊天"), ("呢单", "这起"), ("呢个", "这个"), ("嗰个", "那个"), ("呢度", "这里"),
        ("嗰度", "那里"), ("唔使", "不用"), ("唔好", "不要"), ("唔系", "不是"), ("系咪", "是不是"),
        ("冇问题", "没问题"), ("点解", "为什么"), ("点样", "怎么样"), ("边个", "谁"), ("几多", "多少"),
        ("乜嘢", "什么"), ("而家", "现在"), ("今日", "今天"), ("琴日", "昨天"), ("听日", "明天"),
        ("钟意", "喜欢"), ("返工", "上班"), ("放工", "下班"), ("瞓觉", "睡觉"), ("行街", "逛街"),
        ("多谢", "谢谢")
    ]
    private static let singleCharRules: [(String, String)] = [
        ("佢", "他"), ("喺", "在"), ("系", "是"), ("冇", "没有"), ("唔", "不"), ("嘅", "的"),
        ("咗", "了"), ("睇", "看"), ("畀", "给"), ("俾", "给"), ("揾", "找"), ("搵", "找"), ("攞", "拿"),
        ("嘢", "东西"), ("啲", "些"), ("咩", "什么"), ("噉", "这样"), ("咁", "这么"), ("嗰", "那")
    ]
    private static let postCleanupRules: [(String, String)] = [
        ("关是", "关系"), ("联是", "联系"), ("在在", "在")
    ]
}
