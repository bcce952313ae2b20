/*
 * Holds and shows one set of overclock values meant for every listed card. OcAllDraft keeps six
 * text slots in Fields order, each with a baseline used to highlight changes. Refresh fills
 * untouched slots from the cards' shared settings, and BuildCommands turns the slots into one
 * validated command per worker. OcAllRow binds six text boxes to a draft, writes typing back
 * through SetValue and paints the current-plan hints under them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Overclock {
    public sealed class OcAllDraft {
        /// <summary>
        /// Card identities captured at the first edit or Freeze; BuildCommands refuses to send once
        /// the current card set differs.
        /// </summary>
        private HashSet<string> editedTargets;
        public OcCard[] Cards {get;private set;}
        public readonly string[] Values=new string[6];
        public readonly string[] Hints=new string[6];
        private readonly string[] baseline=new string[6];
        /// <summary>
        /// Slots the user edited, which Refresh leaves alone.
        /// </summary>
        private readonly bool[] touched=new bool[6];
        public OcAllDraft(){Cards=new OcCard[0];}
        /// <summary>
        /// Compares the trimmed slot with the baseline from Refresh or Accept; the result picks ink
        /// or muted colour.
        /// </summary>
        public bool Changed(int i){return (Values[i]??"").Trim()!=(baseline[i]??"");}
        /// <summary>
        /// Blank slots never count, because blank means the field is not sent.
        /// </summary>
        public bool HasChanges{get{return Enumerable.Range(0,6).Any(i=>Changed(i)&&!string.IsNullOrWhiteSpace(Values[i]));}}
        /// <summary>
        /// Returns false when there are no cards, and otherwise true only if every card supports
        /// the field.
        /// </summary>
        public bool Supported(int i){return Cards.Length>0&&Cards.All(c=>OcCardDraft.Supported(c,OcProfile.Fields[i].Key));}
        public void SetValue(int i,string value){
            if(editedTargets==null) editedTargets=new HashSet<string>(Cards.Select(c=>c.Identity));
            touched[i]=true;Values[i]=value;
        }
        /// <summary>
        /// Makes the current text the new baseline, so it shows as unchanged.
        /// </summary>
        public void Accept(){for(int i=0;i<6;i++)baseline[i]=(Values[i]??"").Trim();}
        /// <summary>
        /// Marks every slot touched so later Refresh calls keep what is shown.
        /// </summary>
        public void Freeze(){
            if(editedTargets==null) editedTargets=new HashSet<string>(Cards.Select(c=>c.Identity));
            for(int i=0;i<6;i++)touched[i]=true;
        }
        /// <summary>
        /// The hint checks unsupported-on-some-card first, then differing values, then a single
        /// non-empty value, and otherwise shows not set. Fan values 70,70,80 give the differing
        /// hint and empty an untouched slot; 70,70 give 70 for both.
        /// </summary>
        public void Refresh(IEnumerable<OcCard> cards){
            Cards=cards.Select(c=>c.Copy()).ToArray();
            var drafts=Cards.Select(c=>new OcCardDraft(c)).ToArray();string[] unique;
            for(int i=0;i<6;i++){
                unique=drafts.Select(p=>p.Values[i]??"").Distinct().ToArray();
                Hints[i]=!Supported(i)&&Cards.Length>0 ?"部分卡不支持":unique.Length>1?"各卡不同":unique.Length==1&&unique[0]!=""?unique[0]:"未设置";
                if(!touched[i]) baseline[i]=Values[i]=Supported(i)&&unique.Length==1?unique[0]:"";
            }
        }
        /// <summary>
        /// Sets every card's own draft from the six slots and groups cards by worker. It
        /// round-trips each worker's profile through Parse so the same checks as a received command
        /// run. Each command is tagged _oc_scope all and keyed by worker id.
        /// </summary>
        public Dictionary<string,Dictionary<string,object>> BuildCommands(){
            if(editedTargets!=null && !editedTargets.SetEquals(Cards.Select(c=>c.Identity))) throw new ArgumentException("显卡清单已变化，请关闭后重新打开超频设置");
            if(Cards.Length==0) throw new ArgumentException("没有可设置的显卡，请刷新列表");
            if(Values.All(string.IsNullOrWhiteSpace)) throw new ArgumentException("请至少填写一项参数；留空不下发，0 恢复默认。");
            var plans=new Dictionary<string,Dictionary<string,object>>();
            foreach(var group in Cards.GroupBy(c=>c.WorkerId)){
                var p=new OcProfile{All=false};
                foreach(var card in group){var draft=new OcCardDraft(card);for(int i=0;i<6;i++)draft.SetValue(i,Values[i]);p.Cards.Add(card.Pci,draft.BuildValues());}
                var cmd=OcProfile.Parse(p.ToCommand()).ToCommand();cmd["_oc_scope"]="all";plans.Add(group.Key,cmd);
            }
            return plans;
        }
    }
    public sealed class OcAllRow : UserControl {
        private OcAllDraft draft;private bool updating,busy;
        private readonly TextBox[] inputs=new TextBox[6];
        private readonly ToolTip tip=new ToolTip();
        /// <summary>
        /// For each field: empty with no cards, the shared plan text, or the differing marker.
        /// </summary>
        public static string[] PlanValues(OcCard[] cards){
            return OcProfile.Fields.Select(f=>{var a=cards.Select(c=>OcVisual.Plan(c,f.Key)).Distinct().ToArray();return a.Length==0?"":a.Length==1?a[0]:"各卡不同";}).ToArray();
        }
        public static Rectangle[] Columns(int width,int height){return OcCardEditRow.Columns(width,height);}
        public static void DrawHeader(Graphics g,Font font,int width){
            // Column 0 carries the scope label and columns 1 to 6 carry the field labels, matching
            // where Arrange places the inputs.
            var c=Columns(width,UiDpi.Px(24));string[] labels=new[]{"应用范围"}.Concat(OcProfile.Fields.Select(f=>f.Label)).ToArray();
            for(int i=0;i<labels.Length;i++){var r=c[i];r.Inflate(-UiDpi.Px(4),0);OcVisual.Text(g,labels[i],font,r,OcVisual.Muted,i>0);}
            using(var pen=new Pen(OcVisual.Line)) g.DrawLine(pen,0,UiDpi.Px(23),width,UiDpi.Px(23));
        }
        public TextBox Field(string key){return inputs[Array.FindIndex(OcProfile.Fields,f=>f.Key==key)];}
        public OcAllRow(OcAllDraft value){
            Name="AllGpuSummary";Height=UiDpi.Px(48);Font=LightStyle.DefaultFont();BackColor=Color.White;
            AccessibleName="全部显卡超频参数";
            SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
            for(int i=0;i<6;i++){
                int index=i;var f=OcProfile.Fields[i];
                var input=new LightTextBox{Name=f.Key,TabIndex=i,TextAlign=HorizontalAlignment.Center,AccessibleName="全部显卡 "+f.Label};
                inputs[i]=input;Controls.Add(input);
                // Skipped while UpdateDraft assigns text, so programmatic fills do not mark slots
                // touched or capture the edited card set.
                input.TextChanged+=(s,e)=>{if(updating)return;draft.SetValue(index,input.Text);input.ForeColor=draft.Changed(index)?OcVisual.Ink:OcVisual.Muted;};
            }
            Resize+=(s,e)=>Arrange();
            UpdateDraft(value);
        }
        public void UpdateDraft(OcAllDraft value){
            draft=value;updating=true;
            // Text is set only when it differs, and the flag is cleared in finally so a throw
            // cannot leave the row ignoring typing.
            try{for(int i=0;i<6;i++){if(inputs[i].Text!=(draft.Values[i]??""))inputs[i].Text=draft.Values[i];inputs[i].ForeColor=draft.Changed(i)?OcVisual.Ink:OcVisual.Muted;tip.SetToolTip(inputs[i],OcProfile.Fields[i].Label+"（"+OcProfile.Fields[i].Unit+"）\n当前方案："+draft.Hints[i]+"；每次应用都下发填写项，留空不下发，0 恢复默认。");}}finally{updating=false;}
            AccessibleDescription=draft.Cards.Select(c=>c.WorkerId).Distinct().Count()+" 台矿机，"+draft.Cards.Length+" 张显卡；当前方案："+
                string.Join("；",OcProfile.Fields.Select((f,i)=>f.Label+" "+draft.Hints[i]).ToArray())+"。填写参数后点击下方应用。";
            // Busy state is reapplied because the new draft may support different fields.
            tip.SetToolTip(this,AccessibleDescription);SetBusy(busy);Invalidate();
        }
        private void Arrange(){var c=Columns(Width,Height);for(int i=0;i<6;i++)inputs[i].Bounds=new Rectangle(c[i+1].X+UiDpi.Px(4),UiDpi.Px(3),c[i+1].Width-UiDpi.Px(8),UiDpi.Px(23));}
        /// <summary>
        /// Inputs are disabled while busy and for fields that some card does not support.
        /// </summary>
        public void SetBusy(bool value){busy=value;for(int i=0;i<6;i++)inputs[i].Enabled=!busy&&draft.Supported(i);}
        protected override void OnPaint(PaintEventArgs e){
            base.OnPaint(e);var c=Columns(Width,Height);
            var r=new Rectangle(UiDpi.Px(7),UiDpi.Px(3),c[0].Width-UiDpi.Px(14),UiDpi.Px(18));
            OcVisual.Text(e.Graphics,"全部显卡 · "+draft.Cards.Select(x=>x.WorkerId).Distinct().Count()+" 台矿机 · "+draft.Cards.Length+" 张",Font,r,OcVisual.Ink,false);
            r.Y=UiDpi.Px(27);OcVisual.Text(e.Graphics,"当前方案",Font,r,OcVisual.Muted,false);
            // Hints that OcVisual.Number maps to the dash are drawn muted.
            for(int i=0;i<6;i++){var cell=c[i+1];OcVisual.Text(e.Graphics,draft.Hints[i],Font,new Rectangle(cell.X,UiDpi.Px(28),cell.Width,UiDpi.Px(16)),OcVisual.Number(draft.Hints[i])=="—"?OcVisual.Muted:OcVisual.Ink,true);}
            using(var pen=new Pen(OcVisual.Line))e.Graphics.DrawLine(pen,0,Height-1,Width,Height-1);
        }
        protected override void Dispose(bool disposing){if(disposing)tip.Dispose();base.Dispose(disposing);}
    }
}
