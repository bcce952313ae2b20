/*
 * Lets an operator pick a user and tick the rights that user holds in a tree, then stores them
 * through AccessControl. The constructor fills the tree once: the resource tree, then a root for
 * each right whose caption it lacks, then each node's Tag set to the key of the right with that
 * caption, or empty. Reload re-reads all users and selects one, ShowRights ticks nodes from that
 * user's stored rights, and SaveRights turns ticked, tagged nodes back into a key list. The
 * buttons run through Guard, so any failure ends in a message box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Controller
{
    /// <summary>
    /// 权限管理：users on the left, the native rights tree on the right. Tree nodes map to
    /// AccessControl.Rights by caption; rights the tree lacks are added as extra roots.
    /// </summary>
    public sealed class RightsDialog : ResourceDialog
    {
        readonly AccessControl access;
        readonly ListBox list;
        readonly TreeView tree;
        /// <summary>
        /// Parallel to the list: row i shows users[i], and only Reload refills the two together.
        /// </summary>
        List<Dictionary<string, object>> users;

        public RightsDialog(AccessControl a) : base("frmRightMgr")
        {
            access = a;
            list = View.Get<ListBox>("lstUsers"); tree = View.Get<TreeView>("chkRightTree");
            tree.Nodes.AddRange(OriginalResourceTrees.Read("frmRightMgr", "chkRightTree"));
            foreach (string[] right in AccessControl.Rights.Where(r => !Nodes().Any(n => n.Text == r[1]))) tree.Nodes.Add(right[1]);
            // A right is a pair of key and caption, so nodes that share a caption share a key; a
            // node that no right matches gets "" and is never saved.
            foreach (TreeNode node in Nodes()) node.Tag = AccessControl.Rights.Where(r => r[1] == node.Text).Select(r => r[0]).FirstOrDefault() ?? "";
            tree.ExpandAll();
            // A parent passes its state to its children when the user ticks it.
            tree.AfterCheck += (s, e) => { if (e.Action != TreeViewAction.Unknown) foreach (TreeNode child in e.Node.Nodes) child.Checked = e.Node.Checked; };
            list.SelectedIndexChanged += (s, e) => ShowRights();
            View.Get<Button>("btnAdd").Click += (s, e) => Guard(AddUser);
            View.Get<Button>("btnDel").Click += (s, e) => Guard(DeleteUser);
            View.Get<Button>("btnSave").Click += (s, e) => Guard(SaveRights);
            Reload("");
        }

        IEnumerable<TreeNode> Nodes() { return OriginalResourceTrees.All(tree.Nodes); }
        Dictionary<string, object> Current() { return list.SelectedIndex < 0 ? null : users[list.SelectedIndex]; }

        void Guard(Action action)
        {
            try { action(); } catch (Exception x) { LightMessageBox.Show(this, UserText.Error(x), Text); }
        }

        void Reload(string select)
        {
            users = access.Users();
            list.Items.Clear();
            foreach (var u in users) list.Items.Add(J.S(u, "id", "") + "  " + J.S(u, "name", ""));
            int index = users.FindIndex(u => J.S(u, "id", "") == select);
            // Picks the row whose id equals select, else the first row, else -1 when there are no
            // users. The ShowRights call below also covers the case where the index stays as it
            // was and no change event comes.
            list.SelectedIndex = index >= 0 ? index : users.Count > 0 ? 0 : -1;
            ShowRights();
        }

        void ShowRights()
        {
            var u = Current();
            // Users from before the rights schema 2 are shown through the legacy mapping.
            var rights = u == null ? new string[0] : J.List(J.Get(u, "rights")).Select(Convert.ToString).ToArray();
            // rights_schema defaults to 1 when absent, so a user stored without it is read with
            // the legacy flag set.
            foreach (TreeNode node in Nodes()) node.Checked = u != null && AccessControl.Grants(rights, (string)node.Tag, J.I(u, "rights_schema", 1) < 2);
            tree.Enabled = u != null;
        }

        void AddUser()
        {
            using (var d = new ResourceDialog("frmAddUser"))
            {
                // The first account is the administrator; saving it logs it in.
                bool first = !access.HasUsers;
                d.Ok("btnOK", () =>
                {
                    string id = d.View.TextOf("edtUserId").Trim(), password = d.View.TextOf("edtPwd");
                    if (id == "" || password == "") throw new ArgumentException("请填写编号和密码");
                    if (access.Users().Any(u => J.S(u, "id", "") == id)) throw new ArgumentException("编号已存在");
                    access.SaveUser(id, d.View.TextOf("edtUserName").Trim(), password, first ? new[] { "admin" } : new string[0]);
                });
                if (d.ShowDialog(this) == DialogResult.OK) Reload(d.View.TextOf("edtUserId").Trim());
            }
        }

        void DeleteUser()
        {
            var u = Current(); if (u == null) return;
            if (LightMessageBox.Show(this, "确定删除用户 " + J.S(u, "name", "") + "？", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            access.Delete(J.S(u, "id", "")); Reload("");
        }

        void SaveRights()
        {
            var u = Current(); if (u == null) return;
            // An empty password keeps the stored one.
            access.SaveUser(J.S(u, "id", ""), J.S(u, "name", ""), "", Nodes().Where(n => n.Checked && (string)n.Tag != "").Select(n => (string)n.Tag).Distinct().ToArray());
            Reload(J.S(u, "id", ""));
            LightMessageBox.Show(this, "权限已保存", Text);
        }
    }
}
