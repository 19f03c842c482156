using System;
using MagSiteLib;

namespace MagSite
{
	/// <summary>
	/// DefaultPage の概要の説明です。
	/// </summary>
	public class DefaultPage : System.Web.UI.Page
	{
		#region Webフォーム デザイナで生成されたコード
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: この呼び出しは ASP.NET Web フォーム デザイナで必要です。
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{    
		}
		#endregion

		protected void Page_Load(object sender, System.EventArgs e)
		{
			// Handling is left entirely to the shared redirector; the page itself renders nothing.
			ModulaFRedirector.Redirect(Response, Request);
		}
	}
}
