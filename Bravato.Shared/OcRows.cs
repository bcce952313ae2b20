using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Overclock {
    /// <summary>
    /// Draft for one card. Its six slots follow OcProfile.Fields and hold input text, in the units
    /// of the settings dialog; touched slots keep user text across Refresh.
    /// </summary>
    public sealed class OcCardDraft {
        public OcCard Card {get;private set;}
        public readonly string[] Values=new string[6];
        private readonly string[] baseline=new string[6];
        private readonly bool[] touched=new bool[6];
        public OcCardDraft(OcCard card){Refresh(card);}
        /// <summary>
        /// Lock fields need "&lt;key&gt;_api", power is always there, the others need
        /// "&lt;key&gt;_supported"; only an explicit false counts as missing.
        /// </summary>
        public static bool Supported(OcCard card,string key){var capability=key.EndsWith("_lock")?key+"_api":key=="power_w"?null:key+"_supported";return capability==null||!Equals(OcData.Get(card.Info,capability),false);}
        public bool Changed(int i){return (Values[i]??"").Trim()!=(baseline[i]??"");}
        public bool HasChanges{get{return Enumerable.Range(0,6).Any(i=>Changed(i)&&!string.IsNullOrWhiteSpace(Values[i]));}}
        public void SetValue(int i,string value){touched[i]=true;Values[i]=value;}
        public void Accept(){for(int i=0;i<6;i++)baseline[i]=(Values[i]??"").Trim();}
        /// <summary>
        /// Untouched slots follow the card's plan, or stay blank where the card lacks the field.
        /// </summary>
        public void Refresh(OcCard card){
            Card=card.Copy();
            for(int i=0;i<6;i++)if(!touched[i])baseline[i]=Values[i]=Supported(Card,OcProfile.Fields[i].Key)?OcVisual.PlanInput(Card,OcProfile.Fields[i].Key):"";
        }
        /// <summary>
        /// Blank and unsupported slots are left out. Windows-unit cards take the memory offset in
        /// 0.5 MHz steps, doubled as the settings dialog does.
        /// </summary>
        public Dictionary<string,int> BuildValues(){
            var values=new Dictionary<string,int>();
            for(int i=0;i<6;i++){var f=OcProfile.Fields[i];var text=(Values[i]??"").Trim();if(text==""||!Supported(Card,f.Key))continue;
                values[f.Key]=f.Key=="memory_offset"&&OcVisual.WindowsOffset(Card)?HiveOcSettingsDialog.WindowsMemoryInput(text):f.Parse(text);}
            return values;
        }
    }
    /// <summary>
    /// One card with its six fields to edit; the measured value shows under each field.
    /// </summary>
    public sealed class OcCardEditRow : UserControl {
        private OcCardDraft draft;private bool updating,busy,selected;private readonly bool alternate;
        private readonly TextBox[] inputs=new TextBox[6];
        public Action<bool> LeaveRow=delegate{};
        public Action SelectCard=delegate{};
        public string Identity{get{return draft.Card.Identity;}}
        /// <summary>
        /// Column 0 holds the card, columns 1 to 6 the fields; the card column takes what the
        /// fields leave, at least 150 px.
        /// </summary>
        public static Rectangle[] Columns(int width,int height){
            int field=UiDpi.Px(82),first=Math.Max(UiDpi.Px(150),width-6*field);
            return Enumerable.Range(0,7).Select(i=>new Rectangle(i==0?0:first+(i-1)*field,0,i==0?first:field,height)).ToArray();
        }
        public static void DrawHeader(Graphics g,Font font,int width){
            var c=Columns(width,UiDpi.Px(24));string[] labels=new[]{"GPU / 设备"}.Concat(OcProfile.Fields.Select(f=>f.Label)).ToArray();
            for(int i=0;i<labels.Length;i++){var r=c[i];r.Inflate(-UiDpi.Px(4),0);OcVisual.Text(g,labels[i],font,r,OcVisual.Muted,i>0);}
            using(var pen=new Pen(OcVisual.Line)) g.DrawLine(pen,0,UiDpi.Px(23),width,UiDpi.Px(23));
        }
        public OcCardEditRow(OcCardDraft value,bool alternateRow){
            alternate=alternateRow;Height=UiDpi.Px(48);Font=LightStyle.DefaultFont();
            SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
            for(int i=0;i<6;i++){
                int index=i;var f=OcProfile.Fields[i];
                var input=new LightTextBox{Name=f.Key,TabIndex=i,TextAlign=HorizontalAlignment.Center};
                inputs[i]=input;Controls.Add(input);
                input.TextChanged+=(s,e)=>{if(updating)return;draft.SetValue(index,input.Text);input.ForeColor=draft.Changed(index)?OcVisual.Ink:OcVisual.Muted;};
                input.Enter+=delegate{SelectCard();};
            }
            Click+=delegate{SelectCard();};
            Resize+=(s,e)=>Arrange();
            UpdateDraft(value);
        }
        public void UpdateDraft(OcCardDraft value){
            draft=value;updating=true;
            try{for(int i=0;i<6;i++){if(inputs[i].Text!=(draft.Values[i]??""))inputs[i].Text=draft.Values[i];inputs[i].ForeColor=draft.Changed(i)?OcVisual.Ink:OcVisual.Muted;}}finally{updating=false;}
            AccessibleName="GPU "+draft.Card.Index+" "+OcVisual.Name(draft.Card);SetBusy(busy);Invalidate();
        }
        public void SetSelected(bool value){selected=value;Invalidate();}
        public void SetBusy(bool value){busy=value;for(int i=0;i<6;i++)inputs[i].Enabled=!busy&&OcCardDraft.Supported(draft.Card,OcProfile.Fields[i].Key);}
        /// <summary>
        /// Focuses the first enabled field, or the last one going backward; false when none is enabled.
        /// </summary>
        public bool FocusField(bool backward){var input=(backward?inputs.Reverse():inputs).FirstOrDefault(t=>t.Enabled);if(input==null)return false;input.Focus();return true;}
        /// <summary>
        /// Tab past the last enabled field, or Shift+Tab before the first, moves to the next row.
        /// </summary>
        protected override bool ProcessDialogKey(Keys key){
            if((key&Keys.KeyCode)==Keys.Tab&&(key&(Keys.Control|Keys.Alt))==0){bool backward=(key&Keys.Shift)!=0;var enabled=inputs.Where(t=>t.Enabled).ToArray();
                if(enabled.Length>0&&(backward?enabled[0]:enabled[enabled.Length-1]).Focused){LeaveRow(backward);return true;}}
            return base.ProcessDialogKey(key);
        }
        private void Arrange(){var c=Columns(Width,Height);for(int i=0;i<6;i++)inputs[i].Bounds=new Rectangle(c[i+1].X+UiDpi.Px(4),UiDpi.Px(3),c[i+1].Width-UiDpi.Px(8),UiDpi.Px(23));}
        protected override void OnPaint(PaintEventArgs e){
            e.Graphics.Clear(selected?LightStyle.Selection:alternate?Color.FromArgb(248,248,248):Color.White);var c=Columns(Width,Height);
            var r=new Rectangle(UiDpi.Px(7),UiDpi.Px(3),c[0].Width-UiDpi.Px(14),UiDpi.Px(18));
            OcVisual.Text(e.Graphics,"GPU "+draft.Card.Index+" · "+OcVisual.Name(draft.Card),Font,r,OcVisual.Ink,false);
            r.Y=UiDpi.Px(27);OcVisual.Text(e.Graphics,draft.Card.Pci,Font,r,OcVisual.Muted,false);
            for(int i=0;i<6;i++){var cell=c[i+1];OcVisual.Text(e.Graphics,OcVisual.Current(draft.Card,OcProfile.Fields[i].Key),Font,new Rectangle(cell.X,UiDpi.Px(28),cell.Width,UiDpi.Px(16)),OcVisual.Muted,true);}
            using(var pen=new Pen(OcVisual.Line))e.Graphics.DrawLine(pen,0,Height-1,Width,Height-1);
        }
    }
    /// <summary>
    /// One card's readings under the columns of OcVisual.Columns: the live value above and the
    /// plan below, with the single-card button in the last column.
    /// </summary>
    public sealed class OcGpuRow : UserControl {
        private readonly OcCard card;private readonly bool alternate;
        private readonly LightButton edit=new LightButton{Text="单卡超频"};
        public Action Edit=delegate{};
        public OcGpuRow(OcCard value,bool alternateRow){
            card=value.Copy();alternate=alternateRow;Height=UiDpi.Px(36);Font=LightStyle.DefaultFont();AccessibleName="GPU "+card.Index+" "+OcVisual.Name(card);
            SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
            edit.Click+=delegate{Edit();};Controls.Add(edit);
            Resize+=delegate{var last=OcVisual.Columns(Width,Height).Last();edit.Bounds=new Rectangle(last.X+UiDpi.Px(4),(Height-UiDpi.Px(26))/2,Math.Max(1,last.Width-UiDpi.Px(8)),UiDpi.Px(26));};
        }
        public void SetBusy(bool value){edit.Enabled=!value;}
        protected override void OnPaint(PaintEventArgs e){
            e.Graphics.Clear(alternate?Color.FromArgb(248,248,248):Color.White);var c=OcVisual.Columns(Width,Height);var readings=OcVisual.Readings(card);int half=Height/2;
            var r=new Rectangle(UiDpi.Px(7),0,c[0].Width-UiDpi.Px(14),half);
            OcVisual.Text(e.Graphics,"GPU "+card.Index+" · "+OcVisual.Name(card),Font,r,OcVisual.Ink,false);
            r.Y=half;OcVisual.Text(e.Graphics,card.Pci,Font,r,OcVisual.Muted,false);
            for(int i=0;i<7;i++){var cell=c[i+1];OcVisual.Text(e.Graphics,readings[i,0],Font,new Rectangle(cell.X,0,cell.Width,half),OcVisual.Ink,true);OcVisual.Text(e.Graphics,readings[i,1],Font,new Rectangle(cell.X,half,cell.Width,half),OcVisual.Muted,true);}
            using(var pen=new Pen(OcVisual.Line))e.Graphics.DrawLine(pen,0,Height-1,Width,Height-1);
        }
    }
}
