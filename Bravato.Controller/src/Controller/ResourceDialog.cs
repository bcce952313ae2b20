/*
 * Builds a WinForms dialog from a named form definition held by DfmView. It copies the caption,
 * border, start position and size from the definition's properties, and hosts the view docked to
 * fill the form. Ok attaches an action to a button so that the dialog closes with OK only when the
 * action does not throw; otherwise the error is shown and the dialog stays open. Input is a
 * ready-made text prompt built on this.
 */
using Bravato.Ui;using System;using System.Collections.Generic;using System.Linq;using System.Windows.Forms;
namespace Bravato.Controller {
public class ResourceDialog : LightForm {
public readonly DfmView View;
public ResourceDialog(string form){Name=form;View=new DfmView(form);var props=J.Map(J.Get(DfmView.Definition(form),"props"));Text=J.S(props,"Caption","");Font=View.Font;AutoScaleMode=AutoScaleMode.None;BackColor=View.BackColor;
 // Unrecognised border style names fall back to a sizable border.
 var border=J.S(props,"BorderStyle","bsSizeable");FormBorderStyle=border=="bsToolWindow"?FormBorderStyle.FixedToolWindow:border=="bsDialog"?FormBorderStyle.FixedDialog:border=="bsNone"?FormBorderStyle.None:FormBorderStyle.Sizable;MaximizeBox=false;MinimizeBox=false;
 // Screen and desktop centering map to CenterScreen, and main-form or owner centering map to
 // CenterParent. Anything else uses Manual placement at the stored Left and Top.
 StartPosition=J.S(props,"Position","")=="poScreenCenter"||J.S(props,"Position","")=="poDesktopCenter"?FormStartPosition.CenterScreen:J.S(props,"Position","")=="poMainFormCenter"||J.S(props,"Position","")=="poOwnerFormCenter"?FormStartPosition.CenterParent:FormStartPosition.Manual;if(StartPosition==FormStartPosition.Manual)Location=new System.Drawing.Point(J.I(props,"Left",0),J.I(props,"Top",0));
 ClientSize=View.Size;Controls.Add(View);View.Dock=DockStyle.Fill;OriginalTutorials.Bind(View);ShowInTaskbar=false;
 // Buttons marked as cancel get a Cancel result and become CancelButton, and default or OK-kind
 // buttons become AcceptButton. If several buttons match, the last one wins.
 foreach(var b in View.Named.Values.OfType<Button>()){var p=View.Properties[b.Name];if(J.B(p,"Cancel",false)||J.S(p,"Kind","")=="bkCancel"||b.DialogResult==DialogResult.Cancel){b.DialogResult=DialogResult.Cancel;CancelButton=b;}if(J.B(p,"Default",false)||J.S(p,"Kind","")=="bkOK")AcceptButton=b;}
 // Focus is given on Shown, once the form is visible.
 var focus=View.Get<Control>(J.S(props,"ActiveControl",""));if(focus!=null)Shown+=(sender,e)=>focus.Focus();}
/// <summary>
/// Clearing DialogResult stops the click from closing the dialog by itself, so a throwing action
/// keeps it open. An unknown button name is ignored.
/// </summary>
public void Ok(string name,Action action){var b=View.Get<Button>(name);if(b==null)return;b.DialogResult=DialogResult.None;b.Click+=(s,e)=>{try{action();DialogResult=DialogResult.OK;Close();}catch(Exception ex){LightMessageBox.Show(this,UserText.Error(ex),Text,MessageBoxButtons.OK,MessageBoxIcon.Asterisk,MessageBoxDefaultButton.Button1);}};}
/// <summary>
/// Returns null when the dialog is cancelled.
/// </summary>
public static string Input(IWin32Window owner,string title,string hint,string value=""){using(var form=new ResourceDialog("frmInput")){form.Text=title;form.View.TextOf("lblHint",hint);form.View.TextOf("edtName",value);form.Ok("btnOK",()=>{});return form.ShowDialog(owner)==DialogResult.OK?form.View.TextOf("edtName"):null;}}
/// <summary>
/// Names that are not found are skipped.
/// </summary>
public void Disabled(params string[] names){foreach(var n in names){Control c;if(View.Named.TryGetValue(n,out c))c.Enabled=false;}}
}
}
