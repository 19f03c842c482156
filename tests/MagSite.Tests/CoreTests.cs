/*
 * Unit tests that call MagSiteLib in the test process rather than over HTTP. They cover ItemID
 * kinds, conversions and ordering, AnyCache's batched loading, FullKeyword encoding and hierarchy,
 * saving and reloading an Item, and publishing a draft with its attachments. The Item and draft
 * tests write real files through FileLayout and ContentFileAccessLayer. freshId picks random dates
 * so a test is unlikely to reuse an ID left on disk by an earlier run.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using MagSiteLib;
using Xunit;

namespace MagSite.Tests
{
	public class CoreTests
	{
		/// <summary>
		/// One generator is shared so that successive freshId calls give different dates.
		/// </summary>
		private static readonly Random random = new Random();

		/// <summary>
		/// A normal ID that no earlier run of the tests has used in the unit-data root.
		/// </summary>
		static ItemID freshId()
		{
			// Years run from 1900 to 3899 and days stop at 28, so any month gives a valid date. A
			// collision with an earlier run is unlikely, not impossible.
			return new ItemID(new DateTime(1900 + random.Next(2000), 1 + random.Next(12), 1 + random.Next(28), random.Next(24), random.Next(60), random.Next(60)));
		}

		[Fact]
		public void ItemIDKindsConversionsAndOrder()
		{
			ItemID normal = new ItemID(new DateTime(2024, 1, 2, 3, 4, 5));
			Assert.Equal("20240102030405", normal.ID);
			Assert.True(normal.IsNormalItemID());
			Assert.False(normal.IsDraftItemID());

			// The duplicated draft adds 5000 to the year (2024 becomes 7024), so year % 5000 gives
			// back 2024, and ToNormalItemID returns an ID equal to the original.
			ItemID duplicated = normal.ToDuplicatedDraftItemID();
			Assert.Equal("70240102030405", duplicated.ID);
			Assert.True(duplicated.IsDuplicatedDraftItemID() && duplicated.IsDraftItemID() && !duplicated.IsNormalItemID());
			Assert.Equal(2024, duplicated.GetDateTime().Year % 5000);
			Assert.Equal(normal, duplicated.ToNormalItemID());

			// Year 0002 marks the about-keyword kind and year 0003 the common notice kind; an
			// about ID can still be duplicated as a draft.
			ItemID about = new ItemID("00020101000000");
			Assert.True(about.IsAboutKeywordItemID() && !about.IsNormalItemID());
			Assert.True(about.ToDuplicatedDraftItemID().IsDuplicatedDraftItemID());
			Assert.True(new ItemID("00030101000000").IsCommonNoticeItemID());

			// Each draft number gives a distinct, validly formatted under-construction ID whose
			// date part is 0001-01-01.
			ItemID draft0 = ItemID.CreateDraftItemID(0), draft1 = ItemID.CreateDraftItemID(1);
			Assert.True(ItemID.IsValidIDFormat(draft1.ID));
			Assert.True(draft1.IsUnderConstructionDraftItemID() && draft1.IsDraftItemID() && !draft1.IsDuplicatedDraftItemID());
			Assert.NotEqual(draft0, draft1);
			Assert.Equal(new DateTime(1, 1, 1), draft1.GetDateOnly());

			// ItemID.NoItem, the default struct and a malformed string all count as no item. A
			// 13th month fails the format check.
			Assert.True(ItemID.NoItem.IsNoItem() && default(ItemID).IsNoItem() && new ItemID("x").IsNoItem());
			Assert.False(ItemID.IsValidIDFormat("20241301000000"));

			ItemID[] ids = { normal, new ItemID("20231231235959"), new ItemID("20250101000000") };
			// Sorting follows the dates in the IDs, and == compares IDs by value.
			Array.Sort(ids);
			Assert.Equal(new[] { "20231231235959", "20240102030405", "20250101000000" }, ids.Select(c => c.ID));
			Assert.True(new ItemID("20240102030405") == normal);
		}

		[Fact]
		public void AnyCacheAsksOnlyForWhatItHasNotFound()
		{
			var asked = new System.Collections.Generic.List<string>();
			// The loader records every key it is asked for and returns null for "none". A null
			// result is not cached, so "none" is asked for again on the second call while "a" is
			// not.
			var cache = new AnyCache<string, string>(keys => { asked.AddRange(keys); return keys.Select(k => k == "none" ? null : k.ToUpper()).ToArray(); });
			Assert.Equal(new[] { "A", null }, cache.GetItem(new[] { "a", "none" }));
			Assert.Equal(new[] { "B", "A", null }, cache.GetItem(new[] { "b", "a", "none" }));
			Assert.Equal(new[] { "a", "none", "b", "none" }, asked);
			Assert.True(cache.IsItemInCache("a") && !cache.IsItemInCache("none"));
		}

		[Fact]
		public void FullKeywordEncodingParentAndSubKeyword()
		{
			// The parts hold "/", "*", "~" and ".", none of which may break the encoded form. It
			// contains no "/" or "*" and decodes back to the same three parts.
			FullKeyword child = new FullKeyword(new[] { "▲", "本/雑誌", "a.b~c*" });
			string encoded = child.EncodedKeyword;
			Assert.Equal(encoded, child.ToString());
			Assert.DoesNotContain("/", encoded);
			Assert.DoesNotContain("*", encoded);
			Assert.Equal(child, new FullKeyword(encoded));
			Assert.Equal(new[] { "▲", "本/雑誌", "a.b~c*" }, new FullKeyword(encoded).Keywords);

			// The parent chain runs child, then [▲, 本/雑誌], then the root, whose parent is
			// NoKeyword. IsSubKeyword holds from ancestor to descendant only.
			FullKeyword parent = child.GetParentKeyword();
			Assert.Equal(new[] { "▲", "本/雑誌" }, parent.Keywords);
			Assert.True(parent.IsSubKeyword(child));
			Assert.False(child.IsSubKeyword(parent));
			Assert.True(FullKeyword.RootKeyword.IsSubKeyword(child));
			Assert.Equal(FullKeyword.RootKeyword, parent.GetParentKeyword());
			Assert.True(FullKeyword.RootKeyword.GetParentKeyword().IsNoKeyword());
			Assert.Equal(FullKeyword.NoKeyword, new FullKeyword(""));
			Assert.Equal(0, FullKeyword.RootKeyword.CompareTo(new FullKeyword(FullKeyword.RootKeyword.EncodedKeyword)));
		}

		[Fact]
		public void ItemSavedAndLoadedKeepsEveryField()
		{
			ItemID id = freshId();
			Item item = new Item(FileLayout.GetContentFileName, id, FullKeyword.RootKeyword);
			item.Subject = "題 <&>";
			item.AdditionalTitle = "副題";
			item.Body = "$$asin 4101010013\nline";
			item.BodyType = EBodyType.MAG_ML;
			item.RenderedBody = "<p>line</p>";
			item.RenderedDate = new DateTime(2019, 5, 6, 8, 0, 0);
			item.RendererName = MagML.RendererName;
			item.AddAttahedFile(1, "a b.png", "説明", new Size(640, 480), true);
			item.AddAttahedFile(2, "doc.txt", "文書", Size.Empty, false);
			item.ChileDirectIDs.Add("4101010013");
			item.ChileEmbeddedIDs.Add("B000000001");
			item.ChileRepresentIDs.Add("0huwu,X1");
			item.SetCategoryNames(new ArrayList { "cat", "asin-4101010013" });
			// Four TrackBack URLs end in four states: a waiting, b processing, c pending and d
			// already sent.
			item.AddWaitingTrackBackUrl("http://a/tb");
			item.AddWaitingTrackBackUrl("http://b/tb");
			item.MoveWaitingTrackBackUrlToProcessing("http://b/tb");
			item.AddWaitingTrackBackUrl("http://c/tb");
			item.MoveWaitingTrackBackUrlToProcessing("http://c/tb");
			item.MoveProcessingTrackBackUrlToPending("http://c/tb");
			item.AddWaitingTrackBackUrl("http://d/tb");
			item.MoveWaitingTrackBackUrlToProcessing("http://d/tb");
			item.MoveProcessingTrackBackUrlToAlreadySent("http://d/tb");
			// The second Update leaves the first save's file as a .bak copy next to the content
			// file.
			item.Update();
			item.Update();
			Assert.True(File.Exists(Path.ChangeExtension(FileLayout.GetContentFileName(id, FullKeyword.RootKeyword), ".bak")));

			Item loaded = new Item(id, FullKeyword.RootKeyword);
			Assert.Equal("題 <&>", loaded.Subject);
			Assert.Equal("題 <&>, 副題", loaded.SubjectFull);
			Assert.Equal(item.Body, loaded.Body);
			// BodyType was set as MAG_ML and reads back equal to MagML, so the two names compare
			// equal.
			Assert.Equal(EBodyType.MagML, loaded.BodyType);
			Assert.Equal(item.RenderedBody, loaded.RenderedBody);
			Assert.Equal(item.RenderedDate, loaded.RenderedDate);
			Assert.Equal(MagML.RendererName, loaded.RendererName);
			Assert.Equal(id.GetDateTime(), loaded.Date);
			// An attachment's text form is "number: description (file name)", and ParseNumber
			// reads the number back out of it. Text without a number throws.
			Assert.Equal(new[] { "1: 説明 (a b.png)", "2: 文書 (doc.txt)" }, loaded.AttachedFiles.Select(c => c.ToString()));
			Assert.Equal(new Size(640, 480), loaded.AttachedFiles[0].PixelSize);
			Assert.True(loaded.AttachedFiles[0].DisabledInMenu);
			Assert.Equal(2, Item.AttachedFile.ParseNumber(loaded.AttachedFiles[1].ToString()));
			Assert.Throws<InvalidOperationException>(() => Item.AttachedFile.ParseNumber("no number"));
			Assert.Equal(new[] { "4101010013" }, loaded.ChileDirectIDs);
			Assert.Equal(new[] { "B000000001" }, loaded.ChileEmbeddedIDs);
			Assert.Equal(new[] { "0huwu,X1" }, loaded.ChileRepresentIDs);
			// AllChileIDs lists the represent, embedded and direct IDs in that order.
			Assert.Equal(new[] { "0huwu,X1", "B000000001", "4101010013" }, loaded.AllChileIDs);
			Assert.Equal(new[] { "cat", "asin-4101010013" }, loaded.GetCategoryNames());
			// b was processing when saved, so it appears in none of the three lists read here.
			Assert.Equal(new[] { "http://a/tb" }, loaded.GetWaitingTrackBackUrls().Cast<string>());
			Assert.Equal(new[] { "http://c/tb" }, loaded.GetPendingTrackBackUrls().Cast<string>());
			Assert.Equal(new[] { "http://d/tb" }, loaded.GetAlreadySentTrackBackUrls().Cast<string>());
			// Moving b out of processing still succeeds after the reload, so the processing state
			// was saved.
			loaded.MoveProcessingTrackBackUrlToAlreadySent("http://b/tb");
			Assert.Contains("http://b/tb", loaded.GetAlreadySentTrackBackUrls().Cast<string>());
		}

		[Fact]
		public void PublishingADraftMovesItsContentAndAttachments()
		{
			FullKeyword keyword = FullKeyword.RootKeyword;
			ItemID draftId = DraftManager.ReserveDraftID(keyword);
			Item draft = DraftManager.GetItem(draftId);
			draft.Subject = "公開テスト";
			draft.Body = "本文";
			draft.AddAttahedFile(1, "note.txt", "メモ", Size.Empty, false);
			draft.Update();
			// The attachment's bytes are written straight to the draft's attachment path, where a
			// publish must find them.
			File.WriteAllText(FileLayout.GetAttachedFileName(draftId, "note.txt"), "hello");

			ItemID newId = freshId();
			// Publishing moves the draft's content, keyword and attachment directory to the new ID
			// and lists it under its keyword.
			General.AddItemFromUnderConstructionDraftItem(draftId, newId);

			Assert.False(DraftManager.IsExist(draftId));
			Assert.False(Directory.Exists(FileLayout.GetAttachedDirectoryNameWithoutMkDir(draftId)));
			Item published = ContentFileAccessLayer.GetItem(newId);
			Assert.Equal("公開テスト", published.Subject);
			Assert.Equal(keyword, published.Keyword);
			Assert.Equal("hello", File.ReadAllText(FileLayout.GetAttachedFileName(newId, "note.txt")));
			Assert.Contains(newId, ContentFileAccessLayer.EnumerateContentEntries(keyword).Select(c => c.ID));
			// Publishing another draft to an ID already in use throws ApplicationException.
			Assert.Throws<ApplicationException>(() => General.AddItemFromUnderConstructionDraftItem(DraftManager.ReserveDraftID(keyword), newId));
		}
	}
}
