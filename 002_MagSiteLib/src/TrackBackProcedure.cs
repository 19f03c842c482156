/*
 * Sends an item's TrackBack pings one destination URL per request, moving each URL through the
 * item's waiting, processing, already-sent and pending lists. The notify page only reads which URL
 * comes next and shows it, while the result page selects that URL, marks it processing, transmits
 * and records the outcome. Both pages choose the URL the same way: a forceToResendUrl query value
 * wins, otherwise the first waiting URL. After a successful send the result page redirects back
 * without a URL, so the next waiting URL is processed until the list is empty and the completion
 * page appears.
 */
using System;


using System.IO;
using System.Web;

namespace MagSiteLib
{
    public class TrackBackProcedure
    {
        /// <summary>
        /// This is a read-only preview: it changes no list, so writeSendingResultPage selects the
        /// same URL as long as the lists are unchanged between the two requests.
        /// </summary>
        public static void writeSendingNotifyPage(System.IO.TextWriter writer, object optionalParameter)
        {
            var page = (System.Web.UI.Page)optionalParameter;

            var item = GeneralContentsHandler.GetItem(URIQueryParser.ParseID(page.Request.Params));

            string sendDestinationUrl = null;

            // The URL lists are read under a lock on the item, the same lock the result page holds
            // while it moves URLs between lists.
            lock (item)
            {
                if (page.Request["forceToResendUrl"] != null)
                {
                    sendDestinationUrl = page.Request["forceToResendUrl"];
                }
                else if (item.GetWaitingTrackBackUrls().Count > 0)
                {
                    sendDestinationUrl = (string)item.GetWaitingTrackBackUrls()[0];
                }
            }

            // With no forced URL and an empty waiting list, every queued URL has been handled.
            if (sendDestinationUrl == null)
            {
                using (var quick_h = new MyOutputDocument(page.Response.Output, "TrackBack ping送信の終了", item.Keyword))
                {
                    var h = quick_h.B;
                    h.WriteHxText(1, "TrackBack ping送信の終了");
                    h.WritePText("送信対象リストの全てのTrackBack URLへの送信を完了しました。");
                    WriteLib.WriteHorizontalLine(h);
                    WriteLib.WriteAdminFooter(h, item.Keyword);
                }

                return;
            }

            using (var quick_h = new MyOutputDocument(page.Response.Output, "TrackBack ping送信中", item.Keyword))
            {
                var h = quick_h.B;
                h.WriteHxText(1, "TrackBack ping送信中");
                h.WritePText("TrackBack ping送信中……");
                h.WritePText("送信先: " + sendDestinationUrl);
                using (var h_p = h.CreateP())
                {
                    h_p.WriteClassAttr("error");
                    h_p.WriteText("送信終了までWebブラウザを操作しないでお待ち下さい。Webブラウザの進む、戻るなどのボタンや、お気に入りを操作しないようにお願いいたします。");
                }
                WriteLib.WriteHorizontalLine(h);
            }
        }

        /// <summary>
        /// Performs the actual send for one URL. State changes are split between the lock before
        /// sending and the finally block after it, so a URL selected here is moved out of
        /// processing whether the send succeeds, fails or stops at the confirmation page.
        /// </summary>
        public static void writeSendingResultPage(System.IO.TextWriter writer, object optionalParameter)
        {
            var page = (System.Web.UI.Page)optionalParameter;
            var itemID = URIQueryParser.ParseID(page.Request.Params);

            var item = GeneralContentsHandler.GetItem(itemID);

            string sendDestinationUrl = null;

            bool trackBackIsSucceeded = false;

            bool isForced = false;

            try
            {

                // select sendDestinationUrl while locking
                lock (item)
                {
                    // A forced URL is moved from pending to waiting to processing. isForced then
                    // skips the duplicate check below, so an explicit resend of an already-sent
                    // URL is transmitted.
                    if (page.Request["forceToResendUrl"] != null)
                    {
                        sendDestinationUrl = page.Request["forceToResendUrl"];
                        item.MovePendingTrackBackUrlToWaiting(sendDestinationUrl);
                        item.MoveWaitingTrackBackUrlToProcessing(sendDestinationUrl);
                        item.Update();
                        isForced = true;
                    }
                    else if (item.GetWaitingTrackBackUrls().Count > 0)
                    {
                        sendDestinationUrl = (string)item.GetWaitingTrackBackUrls()[0];
                        item.MoveWaitingTrackBackUrlToProcessing(sendDestinationUrl);
                        item.Update();
                    }
                }

                // if TrackBack URL is null, then this URI procedure exits
                if (sendDestinationUrl == null)
                {
                    using (var quick_h = new MyOutputDocument(page.Response.Output, "TrackBack ping送信の終了", item.Keyword))
                    {
                        var h = quick_h.B;
                        h.WriteHxText(1, "TrackBack ping送信の終了");
                        h.WritePText("送信対象リストの全てのTrackBack URLへの送信を完了しました。");
                        WriteLib.WriteHorizontalLine(h);
                        WriteLib.WriteAdminFooter(h, item.Keyword);
                    }
                    return;
                }

                // if selected TrackBack URL is already sent, then show confirmation page
                if (isForced == false && item.GetAlreadySentTrackBackUrls().Contains(sendDestinationUrl))
                {
                    using (var quick_h = new MyOutputDocument(page.Response.Output, "TrackBack ping重複送信の確認", item.Keyword))
                    {
                        var h = quick_h.B;

                        h.WriteHxText(1, "TrackBack ping重複送信の確認");
                        h.WritePText("指定されたURLは、既にTrackBack ping送信を行っています。");
                        h.WritePText("送信先: " + sendDestinationUrl);
                        using (var h_p = h.CreateP())
                        {
                            h_p.WriteText("[");
                            h_p.WriteAText(WriteLib.BuildUrlToSendingTrackBackProcedure(TrackBackSendWebProcItem, itemID, sendDestinationUrl), "このTrackBack URLに対して再送信する");
                            h_p.WriteText("][");
                            h_p.WriteAText("AdminFn.aspx?fn=deltbreqconf&id=" + itemID.ID + "&url=" + HttpUtility.UrlEncode(sendDestinationUrl), "このTrackBack URLを削除して、TrackBack pingを続ける");
                            h_p.WriteText("]");
                        }
                        WriteLib.WriteHorizontalLine(h);
                        h.WritePText("御注意: 上の2つのリンク以外の操作を行うと、これ以後のTrackBack ping送信に作業が進まなくなり、送信されません。");
                        WriteLib.WriteHorizontalLine(h);
                    }
                    return;
                }

                //
                // begins processing sending TrackBack 
                //

                var result = new TrackBackTransmitter(WriteLib.BuildContentAbsoluteUrl(page.Request.Url, item.ItemID), sendDestinationUrl, item.SubjectFull, item.GetDigestText(), SectionDefManager.GetSectionDef(item.Keyword).Title);
                
                // The transmitter receives the item's absolute URL, subject, digest text and
                // section title. A failed result is rethrown as an ApplicationException so it is
                // rendered by the same catch block as any other error.
                if ( result.Succeeded )
                {
                    trackBackIsSucceeded = true;
                }
                else
                {
                    throw new ApplicationException(result.Message);
                }

            }
            catch (Exception e)
            {
                // The error page offers three ways on: force a resend of this URL, continue with
                // the next waiting URL (this one having gone to pending in finally), or delete it.
                using (var quick_h = new MyOutputDocument(page.Response.Output, "TrackBack ping送信のエラー", item.Keyword))
                {
                    var h = quick_h.B;

                    h.WriteHxText(1, "TrackBack ping送信のエラー");
                    h.WritePText("TrackBack pingの送信に失敗しました。");
                    h.WritePText("送信先: " + sendDestinationUrl);
                    using (var h_p = h.CreateP())
                    {
                        h_p.WriteText("[");
                        h_p.WriteAText(WriteLib.BuildUrlToSendingTrackBackProcedure(TrackBackSendWebProcItem, itemID, sendDestinationUrl), "このTrackBack URLに対して再送信する");
                        h_p.WriteText("][");
                        h_p.WriteAText(WriteLib.BuildUrlToSendingTrackBackProcedure(TrackBackSendWebProcItem, itemID), "このTrackBack URLをペンディングリストに入れTrackBack pingを続ける");
                        h_p.WriteText("][");
                        h_p.WriteAText("AdminFn.aspx?fn=deltbreqconf&id=" + itemID.ID + "&url=" + HttpUtility.UrlEncode(sendDestinationUrl), "このTrackBack URLを削除して、TrackBack pingを続ける");
                        h_p.WriteText("]");
                    }
                    h.WritePText("ペンディングリストに入れたTrackBack URLは、あとで再び送信を試みることができます。コンテンツの作成ページで、ペンディングリストのこのURLを選択した後、[選択したTrackBack URLを再度トラックバック送信対象に]ボタンをクリックして下さい。");
                    WriteLib.WriteHorizontalLine(h);
                    h.WritePText("御注意: 上の3つのリンク以外の操作を行うと、これ以後のTrackBack ping送信に作業が進まなくなり、送信されません。");
                    WriteLib.WriteHorizontalLine(h);
                    h.WriteHxText(2, "例外情報");

                    // The full exception text, stack trace included, is written out with each line
                    // as its own paragraph.
                    var er = new StringReader(e.ToString());
                    while (true)
                    {
                        var line = er.ReadLine();
                        if (line == null) break;
                        h.WritePText(line);
                    }
                    WriteLib.WriteHorizontalLine(h);
                }


                return;
            }
            finally
            {
                // Only a confirmed success moves the URL to already-sent. A transmit failure, any
                // exception, and the duplicate-confirmation page all move it to pending.
                if (sendDestinationUrl != null)
                {
                    lock (item)
                    {
                        if (trackBackIsSucceeded)
                        {
                            item.MoveProcessingTrackBackUrlToAlreadySent(sendDestinationUrl);
                            item.Update();
                        }
                        else
                        {
                            item.MoveProcessingTrackBackUrlToPending(sendDestinationUrl);
                            item.Update();
                        }
                    }
                }
            }

            // The redirect comes after the finally block, so the list moves are already done. Its
            // URL names no destination, so the next request takes the first waiting URL.
            if (trackBackIsSucceeded)
            {
                page.Response.Redirect( WriteLib.BuildUrlToSendingTrackBackProcedure(TrackBackSendWebProcItem, itemID) );
            }
        }

        /// <summary>
        /// Binds the procedure name tbsend on AdminFn.aspx to the notify and result writers. The
        /// resend and continue links above are built from this item.
        /// </summary>
        public static AWebProcedureFramework.WebProcedureItem TrackBackSendWebProcItem = new AWebProcedureFramework.WebProcedureItem
            (
                "tbsend",
                "AdminFn.aspx",
                writeSendingNotifyPage,
                writeSendingResultPage
            ) ;
    }
}
