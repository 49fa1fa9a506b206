/*
 * Rate-limits sounds per id, refusing one while fewer than cooldown seconds have passed since its
 * last recorded time. A clock that has moved backwards is not limited.
 */
using System;
using System.Collections.Generic;

namespace Eclipse.AdvancedSkins {
	public sealed class SoundGate {
		readonly Dictionary<string,double> last=new Dictionary<string,double>();

		public bool Admit(string id,double now,double cooldown) {
			if(!Limits.Finite(now)||!Limits.Finite(cooldown)||cooldown<0)
				throw new ArgumentException("Sound timing");
			if(last.TryGetValue(id,out double previous)&&now>=previous&&now-previous<cooldown)
				return false;
			last[id]=now;
			return true;
		}

		public SoundResult Dispatch(string id,double now,double cooldown,Func<SoundResult> play) {
			if(!Limits.Finite(now)||!Limits.Finite(cooldown)||cooldown<0)
				throw new ArgumentException("Sound timing");
			if(last.TryGetValue(id,out double previous)&&now>=previous&&now-previous<cooldown)
				return SoundResult.Limited;
			SoundResult result=play();
			// Only Played or Limited restart the cooldown, so any other result may retry at once.
			if(result==SoundResult.Played||result==SoundResult.Limited)
				last[id]=now;
			return result;
		}

		public void Reset() => last.Clear();
	}
}
