/*
 * Decides whether a host or URL falls in a blocked set of domains. A small static list of service
 * domains and addresses is blocked by every instance, and it can also be rendered as a
 * semicolon-separated bypass string. Each instance adds the domain suffixes of the platform names
 * passed to its constructor, which it looks up in the static Platforms table. Hosts pass through
 * Options.NormalizeHost first, and a host whose normalization throws ArgumentException yields
 * false. Instance lookups walk from the full host toward shorter suffixes, so a listed domain also
 * covers every subdomain under it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dralavan.Proxy
{
    /// <summary>
    /// Only the constructor writes to the instance's host set, so after construction an instance is
    /// only read.
    /// </summary>
    internal sealed class BuiltinDomainPolicy
    {
        /// <summary>
        /// Domain suffixes for MatchesServiceHost: each matches the bare domain and any name ending
        /// in a dot followed by it.
        /// </summary>
        private static readonly string[] ServiceDomains = { "service.example" };
        /// <summary>
        /// Literal host strings that are compared whole, with no suffix matching.
        /// </summary>
        private static readonly string[] ServiceAddresses = { "203.0.113.9" };
        /// <summary>
        /// Static check that needs no instance. Null is treated as an empty host, and a host that
        /// NormalizeHost rejects with ArgumentException is reported as not a service host instead
        /// of throwing.
        /// </summary>
        internal static bool IsServiceHost(string host)
        {
            try { host = Options.NormalizeHost(host ?? "", false); }
            catch (ArgumentException) { return false; }
            return MatchesServiceHost(host);
        }

        /// <summary>
        /// Expects an already normalized host. Comparisons here are ordinal and case-sensitive,
        /// unlike the instance set, so a host that differs from an entry only in letter case does
        /// not match. The leading dot in the suffix test keeps look-alike names out: for a domain
        /// d, the name x.d matches but xd does not.
        /// </summary>
        private static bool MatchesServiceHost(string host)
        {
            if (Array.IndexOf(ServiceAddresses, host) >= 0) return true;
            foreach (string domain in ServiceDomains)
                if (host == domain || host.EndsWith("." + domain, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Builds a new string on each read. Addresses come first, then each domain followed by its
        /// wildcard form, all joined by semicolons. With one address A and one domain D, the result
        /// is A;D;*.D.
        /// </summary>
        internal static string ServiceProxyBypass
        {
            get
            {
                List<string> entries = new List<string>(ServiceAddresses);
                foreach (string domain in ServiceDomains) { entries.Add(domain); entries.Add("*." + domain); }
                return string.Join(";", entries);
            }
        }
        /// <summary>
        /// Union of the domain arrays of every platform given to the constructor. It compares
        /// ignoring case, so lookups in IsBlocked match whatever the letter case.
        /// </summary>
        private readonly HashSet<string> hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Platform names must match Platforms keys exactly, because that dictionary uses the
        /// default case-sensitive comparer. Any unknown name throws ArgumentException, and no
        /// instance is created. A null sequence throws when enumerated, and a null name throws from
        /// TryGetValue. Repeated names, or names that share domains, add nothing new to the set. An
        /// empty sequence leaves the set empty, so only service hosts are blocked.
        /// </summary>
        internal BuiltinDomainPolicy(IEnumerable<string> platforms)
        {
            foreach (string platform in platforms) { string[] values; if (!Platforms.TryGetValue(platform, out values)) throw new ArgumentException("Unknown blocked platform."); hosts.UnionWith(values); }
        }
        internal bool IsBlocked(string host)
        {
            // Handles null and normalization failures the same way as IsServiceHost: a rejected
            // host is reported as not blocked.
            try { host = Options.NormalizeHost(host ?? "", false); } catch (ArgumentException) { return false; }
            // Service hosts are blocked by every instance, whatever platforms were chosen.
            if (MatchesServiceHost(host)) return true;
            // Strips one leading label per pass and checks each remaining suffix. For
            // a.b.example.com the set is probed with a.b.example.com, b.example.com, example.com
            // and com, stopping at the first hit. The loop ends after the last label because no
            // dot remains. An empty host skips the loop entirely.
            for (; host.Length > 0; ) { if (hosts.Contains(host)) return true; int dot = host.IndexOf('.'); if (dot < 0) break; host = host.Substring(dot + 1); }
            return false;
        }
        internal bool IsBlockedUrl(string value)
        {
            // Only absolute URIs are considered: a relative or unparseable string returns false
            // without reaching the host logic. Otherwise the decision is IsBlocked on the URI's
            // host part alone, so scheme, port and path play no role.
            Uri uri; return Uri.TryCreate(value, UriKind.Absolute, out uri) && IsBlocked(uri.Host);
        }
        /// <summary>
        /// Maps each accepted platform name to the domain suffixes it blocks. Several names list
        /// overlapping or identical domains, and the constructor's set union merges them. Because
        /// entries are matched by suffix, listing a parent domain also blocks all of its
        /// subdomains.
        /// </summary>
        private static readonly Dictionary<string, string[]> Platforms = new Dictionary<string, string[]>
        {
            { "Ahu_Base", new[] { "ahuyikao.com" } },
            { "Aishangke_Base", new[] { "loveshangke.com" } },
            { "Baidu", new[] { "baidu.com", "baidu.cn", "baidu.com.cn", "baidupcs.com", "baidupcs.cn", "baidupan.com", "baiducontent.com", "baidustatic.com", "bdstatic.com", "bdimg.com", "baiduhaokan.com", "hao123.com", "hao123.cn", "hao123.net" } },
            { "Baijiayunxiao_Base", new[] { "baijiayun.com", "baijiayunxiao.com", "bjyun.com", "bjymedia.com", "fashuoschool.com" } },
            { "Baitong_Base", new[] { "tibaitong.com", "zhuokao360.com" } },
            { "Bilibili_Base", new[] { "bilibili.com", "bilibili.cn", "bilibili.cc", "bilibili.net", "bilibili.tv", "biliapi.com", "biliapi.net", "b23.tv", "bili22.cn", "bili2233.cn", "bili23.cn", "bili33.cn", "biliintl.com", "biligo.com", "bilibilipay.cn", "bilibilipay.com", "acg.tv", "acgvideo.com", "bigfun.cn", "bigfunapp.cn", "im9.com", "bilicomic.com", "bilicomics.com", "bilicdn1.com", "bilicdn2.com", "bilicdn3.com", "bilicdn4.com", "bilicdn5.com", "biliimg.com", "bilivideo.cn", "bilivideo.com", "bilivideo.net", "hdslb.com", "hdslb.org", "upos-hz-mirrorakam.akamaized.net" } },
            { "Caixuetang_Base", new[] { "caixuetang.cn" } },
            { "Cctalk_Base", new[] { "cctalk.com", "hjapi.com", "hjfile.cn" } },
            { "Chaoge_Base", new[] { "chaogejiaoyu.com" } },
            { "Ckjr_Base", new[] { "ckjr001.com" } },
            { "Classin_Base", new[] { "eeo.cn", "classin.com", "classin.com.cn", "classin.cn" } },
            { "Cto51_Base", new[] { "51cto.com", "51cto.com.cn" } },
            { "Dazhaomofang_Base", new[] { "zuoyebang.com", "zybang.com" } },
            { "Dingtalk_Base", new[] { "ddurl.to", "dingding.xin", "dingstore.cn", "dingtalk.cn", "dingtalk.com", "dingtalk.net", "dingtalkapps.com", "dingtalkcloud.com", "laiwang.com", "lwurl.to", "ztna-dingtalk.com", "dingtalk.oss-cn-hangzhou.aliyuncs.com", "dingtalk.oss-cn-beijing.aliyuncs.com", "dingtalk.oss-cn-shanghai.aliyuncs.com", "dingtalk.oss-accelerate.aliyuncs.com" } },
            { "Dongao_Base", new[] { "dongao.com", "dongaocloud.com" } },
            { "Douyin", new[] { "amemv.cn", "amemv.com", "amemv.net", "aweme.snssdk.com", "aweme-hl.snssdk.com", "aweme-lq.snssdk.com", "aweme.snssdk.com.bytedns.net", "douyin.com", "douyinact.com", "douyinact.net", "douyincdn.com", "douyinfe.com", "douyinliving.com", "douyinmusicpromotion.com", "douyinpic.com", "douyinstatic.com", "douyinvod.com", "idouyinliving.com", "idouyinpic.com", "idouyinstatic.com", "idouyinvod.com", "iesdouyin.com", "iesdouyin.net", "ieshuodong.cn", "ieshuodong.net", "boxdouyin.com", "open-douyin.com", "douyinec.com", "douyinpay.com", "awemeughun.com", "awemeuglang.com", "awemeugsoul.com", "awemeugwave.com", "huoshan.com", "huoshancdn.com", "huoshangroup.com", "huoshanimg.com", "huoshanlive.com", "huoshanparty.com", "huoshanstatic.com", "huoshante8.com", "huoshanvideo.cn", "huoshanvideo.net", "huoshanvod.com", "huoshanxiaoshipin.cn", "huoshanxiaoshipin.net", "huoshanzhibo.cn", "huoshanzhibo.com", "huoshanzhibo.net", "ihuoshanimg.com", "ihuoshanlive.com", "ihuoshanstatic.com", "ihuoshanvod.com", "hypercachenode.com", "nextvid.net", "supercachenet.com", "supercachenode.com", "ultracachenode.com", "duoshan.com", "woaihuoshan.com" } },
            { "Dqb_Base", new[] { "yixuewk.com" } },
            { "Duanshu_Base", new[] { "duanshu.com" } },
            { "Eduzhixin_Base", new[] { "eduzhixin.com" } },
            { "Eoffcn_Base", new[] { "eoffcn.com", "offcncloud.com", "offcn.com" } },
            { "Feishu", new[] { "feishu.cn", "feishu.net", "feishucdn.com", "larksuite.com", "larkoffice.com", "larkcdn.com" } },
            { "Fenbi_Base", new[] { "fenbi.com" } },
            { "Gaodoudou_Base", new[] { "aixuexi.com" } },
            { "Gaodun_Base", new[] { "gaodun.com", "gaodun.cn", "gaodunwangxiao.com" } },
            { "Gaotu_Base", new[] { "gaotu.cn", "gaotu100.com", "gtgz.cn", "naiyouxuexi.com", "todoen.com", "wenzaizhibo.com" } },
            { "Geekbang_Base", new[] { "geekbang.org", "geekbang.com" } },
            { "Gongxuanwang_Base", new[] { "gongxuanwang.com" } },
            { "Haiyangknow_Base", new[] { "haiyangknow.com" } },
            { "Haokan", new[] { "haokan.baidu.com", "haokan.hao123.com", "baiduhaokan.com", "vd1.bdstatic.com", "vd2.bdstatic.com", "vd3.bdstatic.com", "vd4.bdstatic.com" } },
            { "Haozaixian_Base", new[] { "zuoyebang.com", "haoke100.com" } },
            { "Hongguo_Course", new[] { "hongguo.com", "hongguoduanju.com", "fqnovel.com", "fqnovelpic.com", "fqnovelvod.com" } },
            { "Houda_Base", new[] { "houdask.com" } },
            { "Houdu_Base", new[] { "houduweilai.com" } },
            { "Hqwx_Base", new[] { "hqwx.com", "98809.com" } },
            { "Htknow_Base", new[] { "htknow.com" } },
            { "Huatu_Base", new[] { "huatu.com" } },
            { "Huke88_Base", new[] { "huke88.com" } },
            { "Huoke_Base", new[] { "hokkj.cn" } },
            { "Huomiao_Base", new[] { "huomiaohuiyi.com" } },
            { "Iqiyi", new[] { "71.am", "iq.com", "iqiyi.com", "iqiyipic.com", "pps.tv", "ppsimg.com", "qiyi.com", "qiyipic.com", "qy.net", "71edge.com" } },
            { "Itbaizhan_Base", new[] { "itbaizhan.com" } },
            { "Jhpy_Course", new[] { "plaso.cn", "plaso.com", "aiwenyun.cn" } },
            { "Jhpyedu_Base", new[] { "jhpy.com" } },
            { "Jianshe99_Base", new[] { "jianshe99.com", "cdeledu.com" } },
            { "Jinbangshidai_Course", new[] { "vkbrother.com" } },
            { "Jingtongxue_Base", new[] { "jingtongxue.com" } },
            { "Kaimingzhixue_Base", new[] { "lckmzx.com" } },
            { "Kandian_Base", new[] { "kandianyunketang.cn", "yingteach.com", "yingteach.cn" } },
            { "Kaoyanvip_Base", new[] { "kaoyanvip.cn" } },
            { "Koolearn_Base", new[] { "koolearn.com", "xdf.cn" } },
            { "Kuaishou", new[] { "gifshow.com", "kuaishou.cn", "kuaishou.com", "kuaishouapps.com", "kuaishoupay.com", "kuaishouzt.com", "ksapisrv.com", "kskwai.com", "kspkg.com", "kwaicdn.com", "kwimgs.com", "yximgs.com", "eckwai.com", "ecukwai.com", "inkuai.com", "inkwai.com", "kwaishop.com", "kwaixiaodian.com", "kwaiying.com", "kwaizt.com", "wskwai.com", "wsukwai.com", "adbkwai.com", "adkwai.com", "adukwai.com" } },
            { "Kuke_Base", new[] { "kuke99.com" } },
            { "Ledu_Base", new[] { "ledupeiyou.com" } },
            { "Lexuepeiyou_Base", new[] { "lexuepy.com", "lx-hudong-new.oss-cn-beijing.aliyuncs.com" } },
            { "Lexueyun_Base", new[] { "lexue-cloud.com", "sunlands.com" } },
            { "Lizhiweike_Base", new[] { "lizhiweike.com", "goweike.cn", "xrcox.cn" } },
            { "Luffycity_Base", new[] { "luffycity.com" } },
            { "Magedu_Base", new[] { "magedu.com" } },
            { "Mashibing_Base", new[] { "mashibing.com" } },
            { "Mddclass_Base", new[] { "sksight.com", "mddclass.com" } },
            { "Med66_Base", new[] { "med66.com", "cdeledu.com" } },
            { "Mgtv", new[] { "mgtv.com", "hunantv.com", "hitv.com", "mgtv.com.cn" } },
            { "Minshi_Base", new[] { "minshiedu.com" } },
            { "Mison_Base", new[] { "mison.cn" } },
            { "Nmkjxy_Base", new[] { "nmkjxy.com", "ningmengyun.com" } },
            { "Open163_Base", new[] { "open.163.com", "open126.net" } },
            { "Orangevip_Base", new[] { "orangevip.com" } },
            { "Plaso_Base", new[] { "plaso.cn", "plaso.com", "aiwenyun.cn" } },
            { "Plaso_Html_To_Mp4", new[] { "plaso.cn", "plaso.com", "aiwenyun.cn" } },
            { "Qihang_Base", new[] { "iqihang.com" } },
            { "Qlchat_Base", new[] { "qlchat.com", "qianliao.net", "qlchat.cn" } },
            { "Ranling", new[] { "ranling666.com" } },
            { "Renrenjiang_Base", new[] { "renrenjiang.cn" } },
            { "Sanjieke_Base", new[] { "sanjieke.cn" } },
            { "Shangan_Base", new[] { "91yoke.com", "edu-dream.com" } },
            { "Shanxiang_Base", new[] { "sx1211.com" } },
            { "Sier_Base", new[] { "sieredu.com" } },
            { "Sikiedu_Base", new[] { "sikiedu.com" } },
            { "Sparke_Base", new[] { "sparke.cn" } },
            { "Speiyou_Base", new[] { "speiyou.com", "speiyou.cn" } },
            { "Study163_Base", new[] { "study.163.com", "study.126.net", "study.163work.com" } },
            { "TencentMeeting", new[] { "meeting.tencent.com", "meeting.qq.com", "voovmeeting.com" } },
            { "TencentVideo", new[] { "v.qq.com", "video.qq.com", "vd.l.qq.com", "v.smtcdns.com", "v.streaming.qq.com", "qqvideo.gtimg.com", "video.tc.qq.com", "qqvideo.tc.qq.com", "video.smtcdns.com", "vv.video.qq.com", "yoo.gtimg.com", "video-public-1258344701.shiply-cdn.qq.com", "video-search-1258344701.shiply-cdn.qq.com", "video-vip-1258344701.shiply-cdn.qq.com", "apd-pcdnvodstat.teg.tencent-cloud.net", "ins-eeww7kom.ias.tencent-cloud.net", "wetv.vip", "wetvinfo.com", "wetv.qq.com", "00713915daab0be43def5c338c02c80b.dlied1.cdntips.net", "17caa75e77d31e1f5a7841e0b3374569.dlied1.cdntips.net" } },
            { "Tmooc_Base", new[] { "tmooc.cn" } },
            { "Wallstreets_Base", new[] { "wallstreets.cn" } },
            { "Wangxiao233_Base", new[] { "233.com" } },
            { "Wangxiao_Base", new[] { "wangxiao.cn" } },
            { "WechatChannels", new[] { "channels.weixin.qq.com", "channels.wechat.com", "finder.weixin.qq.com", "finder.video.qq.com", "finderimg.video.qq.com", "finderpic.video.qq.com", "wxapp.tc.qq.com", "finderd1p.video.qq.com", "finderhwy.video.qq.com", "finderqv.video.qq.com", "finderdma.video.qq.com", "findermp.video.qq.com", "finderv1.video.qq.com", "finderks.video.qq.com", "finderydy.video.qq.com" } },
            { "Weibo", new[] { "weibo.com", "weibo.cn", "weibocdn.com", "weibocdn.cn", "sinaimg.cn" } },
            { "Wendao_Base", new[] { "wendao101.com" } },
            { "Wowtiku_Base", new[] { "wowtiku.com", "wowtiku.net" } },
            { "Wrclass_Base", new[] { "wrclass.com" } },
            { "Xiaoeapp_Base", new[] { "xiaoeknow.com" } },
            { "Xiaoetech_Base", new[] { "xiaoe-tech.com", "xiaoeknow.com", "xiaoecloud.com", "xiaoe-tools.com", "xet.citv.cn", "xet-pc.citv.cn", "xiaoe.citv.cn", "xet.tech", "xetslk.com", "xiaoe-materials.com", "xe-materials.com", "xiaoeapp.com", "3dcver.com" } },
            { "Xiaoheiketang_Base", new[] { "xiaoheiketang.com" } },
            { "Xinghuo_Base", new[] { "xiao100.com", "xiaojiaoyu100.com", "xinghuo.com" } },
            { "Xiwang_Base", new[] { "xiwang.com", "wen-su.com", "xi-xue.com" } },
            { "Xsteach_Base", new[] { "xsteach.com" } },
            { "Xueersi_Base", new[] { "xueersi.com", "xescdn.com" } },
            { "Xuelang_Base", new[] { "iyincaishijiao.com", "xuelangapp.com" } },
            { "Xuetian_Base", new[] { "xuetian.cn" } },
            { "Xuexi1998_Base", new[] { "1998xuexi.com" } },
            { "Yangcong_Base", new[] { "yangcong345.com", "yangcongxueyuan.com" } },
            { "Yikaobang_Base", new[] { "yikaobang.com.cn" } },
            { "Yincheng_Base", new[] { "yixueks.com", "ycyk.cn" } },
            { "Yiqikaojiaoshi_Base", new[] { "17kjs.com" } },
            { "Yixiaoerguo_Base", new[] { "qianxuecloud.com", "biguo.cn" } },
            { "Yizhiknow_Base", new[] { "yizhiknow.com", "yizhiweixin.com" } },
            { "Youdao_Base", new[] { "ydshengxue.com", "ydlingshi.com", "youdao.com" } },
            { "Youku", new[] { "9xsecndns.cn", "kumiao.com", "soku.com", "tudou.com", "ykimg.com", "youku.com", "youku.tv", "youkuhonor.com", "youkuplay.com", "ykimg.alicdn.com", "cp31.ott.cibntv.net" } },
            { "Youlu_Base", new[] { "youlu.com", "niceloo.com" } },
            { "Youyuan_Base", new[] { "yijiayk.com", "yjyk-app.oss-cn-guangzhou.aliyuncs.com" } },
            { "Youzan_Base", new[] { "youzan.com", "youzanyun.com", "yzcdn.cn" } },
            { "YuanfudaoSuyang_Base", new[] { "yuanfudao.com" } },
            { "Yunduan_Course", new[] { "fashuoschool.com" } },
            { "Zhaozhao_Base", new[] { "yikao88.com" } },
            { "Zhengbao_Base", new[] { "chinaacc.com", "cdeledu.com" } },
            { "Zixueb_Base", new[] { "zixueb.cn" } },
            { "Zlketang_Base", new[] { "zlketang.com" } },
            { "Zxw51_Base", new[] { "51zxw.net" } }
        };
    }
}
