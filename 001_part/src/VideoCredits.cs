/*
 * Draws timed credit blocks over the video. Draw turns the director's current bar into seconds
 * into each active block, and DrawBlock turns that time into a write head sweeping right over
 * WriteTime and a wipe that follows over EraseTime. Letters then draws each letter the head has
 * passed and the wipe has not.
 */
using UnityEngine;

// Credits over the music video. Each block writes its letters in from left to
// right while its bar range runs, and is wiped away over the last EraseTime
// seconds of it.
public static class VideoCredits {
	struct Block {
		public float bar0,bar1;
		public string label,name;
	}

	static readonly Block[] Blocks={
		new Block { bar0=75.25f,bar1=76.90f, label="CODE",  name="KESTREL7" },
		new Block { bar0=77.25f,bar1=79.00f, label="MUSIC", name="VOLT CANTOR" },
	};

	const float WriteTime=1.1f;
	const float EraseTime=0.7f;
	const float SegDur=0.035f;

	public static void Draw(BeamMesh b,float hh,float hw,float z) {
		VideoDirector d=VideoDirector.Instance;
		if(d==null || !SongStage.Active) return;
		float nowBar=d.BarNow, barSeconds=d.BarSeconds;
		foreach(var k in Blocks) {
			if(nowBar<k.bar0 || nowBar>=k.bar1) continue;
			float t=(nowBar-k.bar0)*barSeconds;
			float span=(k.bar1-k.bar0)*barSeconds;
			// Negative until the last EraseTime seconds; with a 2-second span the wipe starts at
			// t=1.3.
			float te=t-(span-EraseTime);
			DrawBlock(b,k,hh,hw,z,t,te);
		}
	}

	static void DrawBlock(BeamMesh b,Block k,float hh,float hw,float z,float t,float te) {
		float ch=hh*0.034f, cw=hh*0.060f;
		float chGap=ch*0.45f, cwGap=cw*0.45f;

		float x=-hw*0.84f;
		float labelY=-hh*0.50f, nameY=-hh*0.66f;
		float labelW=VectorFont.Measure(k.label,ch,chGap);
		float nameW=VectorFont.Measure(k.name,cw,cwGap);
		float textW=Mathf.Max(labelW,nameW);

		// The sweep extends one name-letter width past each side, so the head starts before the
		// first letter and ends beyond the last.
		float x0=x-cw, x1=x+textW+cw;
		float width=x1-x0;
		float speed=width/WriteTime;
		float head=x0+t*speed;
		float wipe=(te>0f) ? x0+te*width/EraseTime : float.NegativeInfinity;

		// Small dim label above, the name below it.
		var labelCol=new Color(1f,1f,1f,0.55f);
		var nameCol=new Color(1f,1f,1f,0.9f);
		Letters(b,k.label,x,labelY,z,ch,chGap,head,wipe,speed,labelCol);
		Letters(b,k.name,x,nameY,z,cw,cwGap,head,wipe,speed,nameCol);
	}

	static void Letters(BeamMesh b,string s,float x,float y,float z,float cw,float gap,
		float head,float wipe,float speed,Color col) {
		float pen=x;
		for(int i=0;i<s.Length;i++) {
			if(s[i]!=' ' && pen>=wipe) {
				// Seconds since the head passed this letter; unreached letters give zero or less
				// and are skipped.
				float sx=(head-pen)/speed;
				if(sx>0f) VectorFont.DrawAnimated(b,s[i].ToString(),pen,y,z,cw,cw*1.55f,gap,
					col.a,sx,0f,SegDur);
			}
			pen+=cw+gap;
		}
	}
}
