/*
 * Generates two short mono clips in code at Awake, a two-tone confirm chirp and a noisy footstep
 * thump, and plays them as one-shots through a single non-spatial AudioSource. Denied reuses the
 * confirm clip at a lower pitch and volume. Footsteps are rate-limited by unscaled time, and the
 * generated clips are destroyed with the component.
 */
using UnityEngine;

namespace Sytedex.App
{
    /// <summary>Small deterministic one-shot audio feedback for player actions.</summary>
    public sealed class DesktopAudioFeedback : MonoBehaviour
    {
        private AudioSource _source;
        private AudioClip _confirmClip;
        private AudioClip _footstepClip;
        private float _nextFootstepAt;

        private void Awake()
        {
            _source=GetComponent<AudioSource>();
            if(_source==null)
                _source=gameObject.AddComponent<AudioSource>();
            _source.playOnAwake=false;
            // A spatial blend of zero plays the feedback fully 2D, at the same level wherever the
            // listener is.
            _source.spatialBlend=0f;
            _source.volume=0.72f;
            _confirmClip=CreateConfirmClip();
            _footstepClip=CreateFootstepClip();
        }

        public void PlayConfirm()
        {
            if(_source!=null && _confirmClip!=null)
            {
                // Pitch is shared state on the source, so each play method sets it before playing.
                _source.pitch=1f;
                _source.PlayOneShot(_confirmClip,0.48f);
            }
        }

        public void PlayDenied()
        {
            if(_source!=null && _confirmClip!=null)
            {
                // The same chirp at 0.65 pitch plays lower and slower, which gives the denied cue.
                _source.pitch=0.65f;
                _source.PlayOneShot(_confirmClip,0.32f);
            }
        }

        /// <summary>Plays throttled footstep sounds while the player walks or runs.</summary>
        public void SetWalking(bool walking,bool running)
        {
            // Safe to call every frame: it returns unless walking, and at most one step plays per
            // interval.
            if(!walking||_source==null||_footstepClip==null)
                return;
            if(Time.unscaledTime<_nextFootstepAt)
                return;
            // Steps come every 0.30 s when running and every 0.43 s when walking.
            _nextFootstepAt=Time.unscaledTime+(running?0.30f:0.43f);
            // The conditional binds looser than the addition, so running uses a fixed 1.08 while
            // walking varies between 0.96 and 1.04 with PingPong.
            _source.pitch=running?1.08f:0.96f+Mathf.PingPong(Time.unscaledTime,0.08f);
            _source.PlayOneShot(_footstepClip,running?0.22f:0.16f);
        }

        private static AudioClip CreateConfirmClip()
        {
            const int sampleRate=24000;
            const float duration=0.16f;
            // About 3,840 samples at 24 kHz for 0.16 seconds.
            var sampleCount=Mathf.CeilToInt(sampleRate*duration);
            var samples=new float[sampleCount];
            for(var index=0;index<sampleCount;index++)
            {
                var time=index/24000f;
                // A half-sine envelope starts and ends at zero, which avoids clicks at the clip
                // edges.
                var envelope=Mathf.Sin(Mathf.PI*index/sampleCount);
                // The first half plays at 540 Hz and the second at 720 Hz, a rising two-note
                // chirp.
                var frequency=index<sampleCount*0.5f?540f:720f;
                samples[index]=Mathf.Sin(time*frequency*Mathf.PI*2f)*envelope*0.16f;
            }
            var result=AudioClip.Create("Sytedex Confirm",sampleCount,1,sampleRate,false);
            result.SetData(samples,0);
            return result;
        }

        private static AudioClip CreateFootstepClip()
        {
            const int sampleRate=24000;
            const float duration=0.09f;
            var sampleCount=Mathf.CeilToInt(sampleRate*duration);
            var samples=new float[sampleCount];
            // The fixed seed makes the noise, and so the footstep clip, the same on every run.
            var state=new System.Random(4102);
            for(var index=0;index<sampleCount;index++)
            {
                var time=index/(float)sampleRate;
                // A cubic decay from full to zero gives a sharp attack and a fast fade.
                var envelope=Mathf.Pow(1f-(index/(float)sampleCount),3f);
                // A 92 Hz tone provides the low body, mixed with the noise and scaled down to
                // 0.22.
                var low=Mathf.Sin(time*92f*Mathf.PI*2f)*0.65f;
                var noise=((float)state.NextDouble()*2f-1f)*0.35f;
                samples[index]=(low+noise)*envelope*0.22f;
            }
            var result=AudioClip.Create("Sytedex Footstep",sampleCount,1,sampleRate,false);
            result.SetData(samples,0);
            return result;
        }

        private void OnDestroy()
        {
            if(_confirmClip!=null)
                Destroy(_confirmClip);
            if(_footstepClip!=null)
                Destroy(_footstepClip);
        }
    }
}
