using System;
using NestedHtmlWriter;

namespace MagSiteLib
{
    /// <summary>
    /// システムの動作歌詞を変更する
    /// </summary>
    public class Customize
    {
        /// <summary>
        /// SystemDay.xmlの場所
        /// </summary>
        public const string DataRoot = @"c:\MagSiteData";
        //    ****************MSDEPLOY***************
        /// <summary>
        /// SystemDayを指定しないときのDateTimeToUse
        /// </summary>
        public static DateTime DateTimeToUse = DateTime.MaxValue;
        /// <summary>
        /// ホームページで使うデフォルト言語コード
        /// </summary>
        public const string DefaultLanguageCode = "ja-JP";
        /// <summary>
        /// ホームページの文書型宣言型定義
        /// </summary>
        public const NhDocumentType DocumentType = NhDocumentType.Xhtml10Transitional;

    }
}
