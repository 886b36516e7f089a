/*
 * Shows a modal search dialog that finds members and attaches the chosen one to the sale through
 * AppState.Member. A query typed in the box runs Members.Search on the UI thread, and the matching
 * cards fill a RowList whose rows carry each MemberCard in their Tag. Picking a row, by activating
 * it in the list or with the use button, writes that card to AppState.Member and closes with OK.
 * The clear button is added only when a member is already attached, and it sets AppState.Member
 * back to null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DalriBex.Retail
{
    /// <summary>Search and attach a member to the current sale.</summary>
    internal static class MemberForm
    {
        public static void Open(IWin32Window owner)
        {
            using (PosDialog form = new PosDialog(Lang.T("membership_query"), 640, 600))
            {
                InputBox search = Ui.Input(Lang.T("win_member_hint"), "search", 13f);
                search.SetBounds(24, 4, 470, 50);
                form.Body.Controls.Add(search);

                FlatButton go = new FlatButton();
                go.Text = Lang.T("win_find_member");
                go.Tone = Tone.Dark;
                go.SetBounds(502, 4, 112, 50);
                form.Body.Controls.Add(go);

                Label status = Ui.Label("", 10f, FontStyle.Regular, Theme.Muted);
                status.SetBounds(24, 60, 590, 24);
                form.Body.Controls.Add(status);

                RowList list = new RowList();
                list.Empty = Lang.L("输入手机号、卡号或姓名后按回车", "輸入手機號、卡號或姓名後按 Enter", "Type a phone, card number or name, then press Enter");
                list.SetBounds(24, 90, 590, 300);
                form.Body.Controls.Add(list);
                // Keeps the list filling the body below the search row: with a body height of 500
                // the list becomes 400 tall, and it never drops under 120.
                form.Body.Resize += delegate { list.Height = Math.Max(120, form.Body.ClientSize.Height - 100); };

                // Opens with the attached member already listed, so it can be confirmed or cleared
                // without a new search.
                if (AppState.Member != null)
                {
                    list.SetItems(new[] { Members.Row(AppState.Member) });
                    status.Text = Lang.L("当前会员", "目前會員", "Current member");
                }

                Action run = delegate
                {
                    string q = search.Text.Trim();
                    if (q.Length == 0) return;
                    status.Text = Lang.L("正在查询…", "正在查詢…", "Searching…");
                    status.ForeColor = Theme.Muted;
                    // Forces the searching text to paint now, because the search below blocks the
                    // UI thread until it returns.
                    form.Update();
                    try
                    {
                        System.Collections.Generic.List<MemberCard> found = Members.Search(q);
                        // With no search hits the query is passed to ResolveCheckout and its card
                        // is listed instead, so the count then reads 1. If that lookup throws, the
                        // catch below empties the list and shows the error in the danger colour.
                        if (found.Count == 0) found.Add(Members.ResolveCheckout(q));
                        System.Collections.Generic.List<RowItem> rows = new System.Collections.Generic.List<RowItem>();
                        foreach (MemberCard card in found) rows.Add(Members.Row(card));
                        list.SetItems(rows);
                        status.Text = string.Format(Lang.L("找到 {0} 位会员", "找到 {0} 位會員", "{0} found"), found.Count);
                    }
                    catch (Exception ex)
                    {
                        list.SetItems(new RowItem[0]);
                        status.Text = ex.Message;
                        status.ForeColor = Theme.Danger;
                    }
                };

                go.Click += delegate { run(); };
                search.Box.KeyDown += delegate(object s, KeyEventArgs e)
                {
                    // Enter runs the search without the default key beep, and Up and Down move the
                    // list selection while typing focus stays in the search box.
                    if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; e.Handled = true; run(); }
                    if (e.KeyCode == Keys.Up) { list.MoveBy(-1); e.Handled = true; }
                    if (e.KeyCode == Keys.Down) { list.MoveBy(1); e.Handled = true; }
                };

                Action use = delegate
                {
                    RowItem row = list.Selected;
                    if (row == null) return;
                    AppState.Member = (MemberCard)row.Tag;
                    form.DialogResult = DialogResult.OK;
                };
                list.Activated += delegate { use(); };
                form.AddAction(Lang.T("win_use_member"), Tone.Primary, use);
                if (AppState.Member != null)
                    form.AddAction(Lang.T("win_clear_member"), Tone.Danger, delegate { AppState.Member = null; form.DialogResult = DialogResult.OK; });
                form.AddAction(Lang.T("cancel"), Tone.Secondary, null).DialogResult = DialogResult.Cancel;

                form.Shown += delegate { search.Box.Focus(); };
                form.ShowDialog(owner);
            }
        }
    }
}
