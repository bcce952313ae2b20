/*
 * Turns a named form definition into a WinForms dialog. The constructor reads the definition's
 * "props", builds a DfmView that holds the child controls, and maps its string-valued border,
 * position, caption and size properties onto form settings. It then docks the view, marks cancel
 * and default buttons from each button's own properties, and focuses the named active control once
 * the form is shown.
 */
using System.Collections.Generic;
using System.Windows.Forms;
namespace Bravato.Client
{
    public class OriginalForm : Bravato.Ui.LightForm
    {
        public readonly DfmView View;

        public OriginalForm(string resource)
        {
            var props=J.Map(J.Get(DfmView.Definition(resource),"props"));
            View=new DfmView(resource);
            // The control box is hidden only when BorderIcons is present and its list is empty; a
            // missing BorderIcons keeps it.
            ControlBox=!props.ContainsKey("BorderIcons")||J.List(J.Get(props,"BorderIcons")).Length>0;
            OriginalChrome=true;
            Name=resource;
            Text=J.S(props,"Caption","");
            AutoScaleMode=AutoScaleMode.None;
            Font=View.Font;
            BackColor=View.BackColor;
            var border=J.S(props,"BorderStyle","bsSizeable");
            // A missing or unrecognised BorderStyle falls through to Sizable, which is also the
            // default read above.
            FormBorderStyle=border=="bsToolWindow"?FormBorderStyle.FixedToolWindow:border=="bsDialog"?FormBorderStyle.FixedDialog:border=="bsNone"?FormBorderStyle.None:FormBorderStyle.Sizable;
            ShowInTaskbar=false; MaximizeBox=false; MinimizeBox=false;
            // Any Position other than the four centring values, including a missing one, gives
            // Manual placement.
            StartPosition=J.S(props,"Position","")=="poScreenCenter"||J.S(props,"Position","")=="poDesktopCenter"?FormStartPosition.CenterScreen:J.S(props,"Position","")=="poMainFormCenter"||J.S(props,"Position","")=="poOwnerFormCenter"?FormStartPosition.CenterParent:FormStartPosition.Manual;
            // Left and Top are used only for manual placement, and each defaults to 0.
            if(StartPosition==FormStartPosition.Manual) Location=new System.Drawing.Point(J.I(props,"Left",0),J.I(props,"Top",0));
            ClientSize=View.Size;
            View.Dock=DockStyle.Fill;
            Controls.Add(View);
            foreach(var item in View.Named)
            {
                var button=item.Value as Button;
                if(button==null) continue;
                var props2=View.Properties[item.Key];
                // When several buttons qualify, the last one in View.Named order becomes
                // CancelButton.
                if(J.B(props2,"Cancel",false)||button.Text=="取消") { button.DialogResult=DialogResult.Cancel; CancelButton=button; }
                if(J.B(props2,"Default",false)) AcceptButton=button;
            }
            // Focus waits for Shown because a control on a form that is not yet visible cannot
            // take focus; no handler is added when the name does not resolve.
            object focus=View.Get<Control>(J.S(props,"ActiveControl",""));
            if(focus!=null) Shown+=(s,e)=>(focus as Control).Focus();
        }
    }
}
