/*
 * Draws an IMGUI co-op menu that does its own click and text handling. UpdateInput samples the
 * mouse once per frame, in the same scaled coordinates Draw uses, and passes keystrokes to the one
 * active TextInputBuffer. Draw then renders plain boxes and hit-tests them against that sample
 * instead of IMGUI events. The first box hit sets clickConsumed, so at most one button reacts per
 * frame, and UpdateInput must run before Draw for a click to register. Port, player limit and tick
 * rate are edited as text and reach runtime.Settings only when Validate parses them and accepts
 * their ranges.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MimeZa.MultiplayerUI;

public sealed class MultiplayerMenu {
    private readonly MimeZa.Client.CoopRuntime runtime;
    public string Password { get { return password; } }
    private GUIStyle title;
    private GUIStyle label;
    private GUIStyle small;
    private GUIStyle field;
    private GUIStyle button;
    /// <summary>
    /// tab holds the visible label of the selected tab and must match a switch case string exactly;
    /// password is kept here rather than in settings and is shared by the Host and Join tabs.
    /// </summary>
    private string tab = "Host", password = "";
    /// <summary>
    /// Numeric fields are kept as raw text so partial or invalid edits survive between frames until
    /// Validate converts them.
    /// </summary>
    private string authorityKey = "", port = "7777", limit = "4", rate = "20", validationError = "";
    private readonly Color pink = new(.98f, .55f, .75f);
    private readonly Color lavender = new(.79f, .72f, .97f);
    /// <summary>
    /// The caption of the field being edited; captions double as field keys, so two fields with the
    /// same caption would share focus.
    /// </summary>
    private string focus;
    private TextInputBuffer editor;
    /// <summary>
    /// clicked is true only on the press frame while the menu is open, and clickConsumed stops a
    /// second overlapping box from also firing.
    /// </summary>
    private bool clicked, clickConsumed;
    private Vector2 mouse;
    public MultiplayerMenu(MimeZa.Client.CoopRuntime runtime) {
        this.runtime = runtime;
        port = runtime.Settings.Port.ToString();
        limit = runtime.Settings.MaxPlayers.ToString();
        rate = runtime.Settings.TickRate.ToString();
    }
    public void SetPassword(string value) => password = value;
    public void UpdateInput(bool open) {
        clicked = open && Input.GetMouseButtonDown(0);
        clickConsumed = false;
        // This uses the same scale formula as Draw, capped at 1.25: for example, 1920x1080 gives
        // min(2.13, 1.35) = 1.35, so the scale is 1.25. The Y axis is flipped because
        // Input.mousePosition counts from the bottom-left and GUI counts from the top-left.
        float scale = Mathf.Min(1.25f, Mathf.Min(Screen.width/900f, Screen.height/800f));
        mouse = new(Input.mousePosition.x/scale, (Screen.height - Input.mousePosition.y)/scale);
        // Closing the menu drops any edit, so the menu reopens with no focused field.
        if (!open) { focus = null; editor = null; return; }
        if (editor is null) return;
        bool control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        if (control && Input.GetKeyDown(KeyCode.A)) editor.SelectAll = true;
        // A paste replaces that frame's typed input. While SelectAll is set, which is the default
        // for a new buffer, the first insert clears the old value.
        if (control && Input.GetKeyDown(KeyCode.V)) editor.Insert(GUIUtility.systemCopyBuffer ?? ""); else editor.Insert(Input.inputString ?? "");
        // Enter only ends editing; Text and Secret have already copied the buffer's value into its
        // field on every Draw.
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) { focus = null; editor = null; }
    }
    /// <summary>
    /// Styles are built lazily on the first Draw because they copy GUI.skin, which is only usable
    /// inside GUI calls.
    /// </summary>
    private void Styles() {
        if (title is not null) return;
        title=new(GUI.skin.label){fontSize=24,fontStyle=FontStyle.Bold}; title.normal.textColor=pink;
        label=new(GUI.skin.label){fontSize=16,wordWrap=true,richText=false}; label.normal.textColor=Color.white;
        small=new(label){fontSize=13}; small.normal.textColor=lavender;
        field=new(GUI.skin.textField){fontSize=16}; button=new(GUI.skin.button){fontSize=15};
    }

    public void Draw(bool open, IEnumerable<PlayerSync.RemoteAvatar> avatars) {
        Styles();
        if (!open) {
            // The closed menu shows only a status line and name tags, drawn in raw screen pixels
            // because GUI.matrix is not scaled here.
            GUI.Label(new(20,20,800,24), "Vamp Co-op  •  " + runtime.Status + "  •  F8", small);
            foreach (var avatar in avatars) {
                Camera camera=Camera.main; if (!camera) break;
                // z <= 0 means the point is behind the camera. The Y axis is flipped because
                // WorldToScreenPoint counts from the bottom.
                Vector3 p=camera.WorldToScreenPoint(avatar.LabelPosition); if (p.z <= 0) continue;
                GUI.Label(new(p.x - 80, Screen.height - p.y, 160, 26), avatar.Name, small);
            }
            return;
        }
        // The saved GUI state is restored in finally, so an exception from a runtime call cannot
        // leave the matrix, colours or enabled flag changed.
        Matrix4x4 old = GUI.matrix;
        Color previous=GUI.color;
        Color previousBackground=GUI.backgroundColor;
        try {
        float scale=Mathf.Min(1.25f, Mathf.Min(Screen.width/900f, Screen.height/800f));
        GUI.matrix=Matrix4x4.TRS(Vector3.zero,Quaternion.identity,new(scale,scale,1));
        // Centres the 820x720 panel in scaled space; for 1280x720 the scale is 0.9, giving x =
        // (1422 - 820) / 2 ≈ 301.
        float x=(Screen.width/scale-820)/2, y=(Screen.height/scale-720)/2;
        GUI.color=new(.045f,.035f,.065f,.97f); GUI.DrawTexture(new(x,y,820,720),Texture2D.whiteTexture); GUI.color=previous;
        GUI.Label(new(x+28,y+20,700,40),"VAMP MISIDE CO-OP",title);
        GUI.Label(new(x+28,y+63,720,30),"Private sessions  /  Story and Mita build 0.3.0",small);
        if (Button(new(x+748,y+24,46,34),"F8",button)) runtime.CloseMenu();
        string[] tabs={"Host","Join","Private servers","Players","Settings"};
        for(int i=0;i<tabs.Length;i++){ GUI.backgroundColor=tabs[i]==tab?pink:new Color(.4f,.35f,.5f); if(Button(new(x+24,y+112+i*48,158,40),tabs[i],button))tab=tabs[i]; }
        GUI.backgroundColor=previousBackground;
        float px=x+210,py=y+110;
        switch(tab){
        case "Host": Heading(px,py,"Host a private game");
            runtime.Settings.SessionName=Text(px,py+52,"Session name",runtime.Settings.SessionName,48);
            runtime.Settings.PlayerName=Text(px,py+112,"Your name",runtime.Settings.PlayerName,32);
            password=Secret(px,py+172,"Session password (blank creates one)",password);
            limit=Text(px,py+232,"Player limit (2–4)",limit,1);
            runtime.Settings.ListenOnLan=Toggle(new(px,py+302,540,30),runtime.Settings.ListenOnLan," Allow LAN / VPN connections");
            GUI.Label(new(px,py+336,560,44),"Starts a private server and restores its shared chapter. Co-op progress stays separate from single-player.",small);
            // Button returns false while GUI.enabled is off, and because of && Validate runs only
            // after a real click.
            GUI.enabled=!runtime.Busy&&!runtime.Connected;
            if(Button(new(px,py+394,266,44),"Host Game",button)&&Validate())runtime.HostLocal();
            GUI.enabled=runtime.IsHost;
            // The clipboard text contains the port, pin and current password in plain form.
            if(Button(new(px+280,py+394,260,44),"Copy private join details",button))
                GUIUtility.systemCopyBuffer=$"MiSide private co-op\nAddress: replace 127.0.0.1 with your PC's LAN/VPN IP\nPort: {runtime.Settings.Port}\nFingerprint: {runtime.Settings.CertificatePin}\nPassword: {password}";
            GUI.enabled=true; break;
        case "Join": Heading(px,py,"Join a private game");
            runtime.Settings.PlayerName=Text(px,py+48,"Your name",runtime.Settings.PlayerName,32);
            runtime.Settings.Address=Text(px,py+108,"Server address / private VPN IP",runtime.Settings.Address,253);
            port=Text(px,py+168,"Port",port,5);
            runtime.Settings.CertificatePin=Text(px,py+228,"Server SHA-256 fingerprint",runtime.Settings.CertificatePin,95);
            password=Secret(px,py+288,"Session password",password);
            authorityKey=Secret(px,py+348,"Optional host key (standalone server owner only)",authorityKey);
            GUI.enabled=!runtime.Busy&&!runtime.Connected;
            if(Button(new(px,py+426,260,44),"Join Game",button)&&Validate())runtime.Join(password,authorityKey);
            GUI.enabled=true;
            if(Button(new(px+280,py+426,260,44),"Save private server",button)&&Validate()) {
                // Existing entries with the same address and port are removed first, so saving
                // again replaces an entry instead of adding a duplicate. Validate has already
                // written the parsed port into Settings.Port.
                runtime.Settings.Servers.RemoveAll(s=>s.Address==runtime.Settings.Address&&s.Port==runtime.Settings.Port);
                runtime.Settings.Servers.Add(new(runtime.Settings.SessionName,runtime.Settings.Address,runtime.Settings.Port,runtime.Settings.CertificatePin));
                runtime.Settings.Save();
            } break;
        case "Private servers": Heading(px,py,"Your private server list");
            GUI.Label(new(px,py+45,540,50),"Only addresses you save here are listed. There is no public discovery service.",small);
            int n=0;
            // Only the first seven saved servers fit the panel.
            foreach(var server in runtime.Settings.Servers.Take(7)) {
                if(Button(new(px,py+110+n*48,540,40),server.Name+"  •  "+server.Address+":"+server.Port,button)) {
                    // The port text is reset as well, otherwise the next Validate would overwrite
                    // the chosen port with the old text.
                    runtime.Settings.Address=server.Address; runtime.Settings.Port=server.Port; runtime.Settings.CertificatePin=server.CertificatePin; port=server.Port.ToString(); tab="Join";
                }
                n++;
            } break;
        case "Players":
            Heading(px,py,"Connected players");
            GUI.Label(new(px,py+45,540,35),$"Ping {runtime.Ping:0} ms  •  Rendered players {runtime.Avatars}",small);
            int row=0;
            // At most four rows are listed, matching the upper bound Validate allows for the
            // player limit.
            if(runtime.Snapshot is not null) foreach(var player in runtime.Snapshot.Players.Take(4)){
                GUI.Label(new(px,py+100+row*58,540,52),$"{player.Name}  {(player.IsHost?"HOST":"")}  {(player.Connected?"Connected":"Reconnecting")}\n{player.Pose.Scene}",label);row++;}
            GUI.Label(new(px,py+350,540,42),runtime.AdapterStatus,small);
            // && skips drawing this button entirely for guests.
            if(runtime.IsHost&&Button(new(px,py+390,540,30),"Save shared checkpoint",button))runtime.SaveSharedCheckpoint();
            if(Button(new(px,py+424,258,38),"Open nearest supported door",button))runtime.NearestDoor("open");
            if(Button(new(px+276,py+424,258,38),"Close nearest door",button))runtime.NearestDoor("close");
            break;
        case "Settings": Heading(px,py,"Session settings");
            rate=Text(px,py+48,"Movement updates per second (10–30)",rate,2);
            runtime.Settings.AutoReconnect=Toggle(new(px,py+126,540,30),runtime.Settings.AutoReconnect," Reconnect automatically");
            runtime.Settings.EnabledDoorScenes=Text(px,py+172,"Experimental door scenes (exact names; separated by ;)",runtime.Settings.EnabledDoorScenes,512);
            GUI.Label(new(px,py+242,540,60),"Mita and story authority activate with the session. Door lists opt into additional physical door mirroring.",small);
            GUI.Label(new(px,py+316,540,82),"The host advances story events and checkpoints. Guests can request interactions; dialogue and cinematics keep their local cameras. Chapter coverage still needs gameplay testing.",small);
            // Validate writes port, limit and rate into settings before ApplySettings runs.
            if(Button(new(px,py+416,260,42),"Save settings",button)&&Validate())runtime.ApplySettings(); break;
        }
        // A pending validation message hides the runtime status until a later Validate succeeds.
        GUI.Label(new(x+24,y+580,770,42),string.IsNullOrEmpty(validationError)?runtime.Status:validationError,label);
        GUI.Label(new(x+24,y+625,770,40),runtime.Scene+"  •  "+runtime.PlayerStatus,small);
        GUI.Label(new(x+24,y+672,570,32),"Full-story co-op is not validated. F9 writes local inspection.",small);
        // Disconnect is enabled while connected and also during a pending connect.
        GUI.enabled=runtime.Connected||runtime.Busy;
        if(Button(new(x+626,y+670,164,34),"Disconnect",button))runtime.Disconnect();
        GUI.enabled=true;
        } finally { GUI.matrix=old; GUI.color=previous; GUI.backgroundColor=previousBackground; GUI.enabled=true; }
    }
    private void Heading(float x,float y,string text)=>GUI.Label(new(x,y,540,34),text,label);
    /// <summary>
    /// This draws a box instead of an IMGUI button and returns true only for the first enabled box
    /// that contains this frame's click.
    /// </summary>
    private bool Button(Rect rect,string text,GUIStyle style) {
        GUI.Box(rect,text,style);
        if(!GUI.enabled||!clicked||clickConsumed||!rect.Contains(mouse))return false;
        clickConsumed=true; return true;
    }
    /// <summary>
    /// A click returns the flipped value; otherwise the value passes through unchanged.
    /// </summary>
    private bool Toggle(Rect rect,bool value,string text)=>Button(rect,(value?"[x] ":"[ ] ")+text,button)?!value:value;
    /// <summary>
    /// While focused, the field shows the editor's buffer and the caller stores it on return.
    /// Clicking the field makes a fresh editor capped at max, which replaces any other field's
    /// editor; that other field keeps the value it last returned.
    /// </summary>
    private string Text(float x,float y,string caption,string value,int max) {
        GUI.Label(new(x,y,540,24),caption,small);
        if(focus==caption&&editor is not null)value=editor.Value;
        if(Button(new(x,y+25,540,32),value+(focus==caption?" |":""),field)) { focus=caption; editor=new(value,max);}
        return value;
    }
    private string Secret(float x,float y,string caption,string value) {
        GUI.Label(new(x,y,540,24),caption,small);
        if(focus==caption&&editor is not null)value=editor.Value;
        // Shows one asterisk per character, and the editor is capped at 128 characters.
        if(Button(new(x,y+25,540,32),new string('*',value.Length)+(focus==caption?" |":""),field)) { focus=caption; editor=new(value,128);}
        return value;
    }
    /// <summary>
    /// The checks run in order and stop at the first failure, so settings are written only when all
    /// four pass. For example, port "0" fails first, and limit "5" fails second.
    /// </summary>
    private bool Validate() {
        if(!int.TryParse(port,out int p)||p<1||p>65535){validationError="Enter a port from 1 to 65535.";return false;}
        if(!int.TryParse(limit,out int n)||n<2||n>4){validationError="Player limit must be 2, 3 or 4.";return false;}
        if(!int.TryParse(rate,out int hz)||hz<10||hz>30){validationError="Movement updates must be 10–30 per second.";return false;}
        if(string.IsNullOrWhiteSpace(runtime.Settings.PlayerName)){validationError="Enter your player name.";return false;}
        validationError=""; runtime.Settings.Port=p; runtime.Settings.MaxPlayers=n; runtime.Settings.TickRate=hz; return true;
    }
}
/// <summary>
/// A length-capped edit buffer in which backspace and printable characters are the only input acted
/// on.
/// </summary>
public sealed class TextInputBuffer {
    public string Value { get; private set; }
    public int Limit { get; }
    /// <summary>
    /// A longer seed value is truncated; for example, "abcdef" with limit 5 becomes "abcde".
    /// </summary>
    public TextInputBuffer(string value,int limit){Limit=limit;Value=value.Length>limit?value[..limit]:value;}
    public bool SelectAll{get;set;}=true;
    public void Insert(string input) {
        foreach(char c in input??"") {
            // Char 8 is backspace: with SelectAll set it clears the value, otherwise it removes
            // the last character. A printable character clears the value first when SelectAll is
            // set, then is appended only below Limit. Other control characters, such as Enter's
            // carriage return, are ignored.
            if(c==8){if(SelectAll)Value="";else if(Value.Length>0)Value=Value[..^1];SelectAll=false;}
            else if(!char.IsControl(c)){if(SelectAll){Value="";SelectAll=false;}if(Value.Length<Limit)Value+=c;}
        }
    }
}
