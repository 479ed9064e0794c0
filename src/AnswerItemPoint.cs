/*
 * Holds one star marker of the answer row: a SpriteWithMask plus two separate settings. ItemState
 * picks the texture (gold, gray or blank) and DisplayMode picks how much of the sprite shows.
 * Setting Gold also runs AnimGold, while AnimBlank is called from outside to pulse an empty star.
 * Both setters need sprite assigned first.
 */
using DG.Tweening;
using Cyvibex;
using Cyvibex.Utils;
using UnityEngine;

public class AnswerItemPoint
{
    public SpriteWithMask sprite;
    /// <summary>
    /// True for Gold and Gray, false otherwise; only the ItemState setter changes it.
    /// </summary>
    public bool selected;
    public string spriteTextureBlank = "Textures/Stars/star_contour";
    public string spriteTextureGray = "Textures/Stars/star_gray_border";
    public string spriteTextureGold = "Textures/Stars/star_yellow_border";
        

    private State _state;
    public bool isInvisible;
    private Mode _mode;

    public AnswerItemPoint()
    {
        // The suffix is appended to each default path, so every instance loads the variants ending
        // in "2", e.g. "Textures/Stars/star_contour2".
        var th = "2";
        spriteTextureBlank = "Textures/Stars/star_contour" + th;
        spriteTextureGray = "Textures/Stars/star_gray_border" + th;
        spriteTextureGold = "Textures/Stars/star_yellow_border" + th;
    }

    public State ItemState
    {
        get { return _state; }
        set
        {
            // The change applies, and _state is updated, only when the value differs and a sprite
            // exists; a value set while sprite is null is dropped. Unknown falls to the default
            // branch and shows the blank texture.
            if(_state != value && sprite != null)
            {
                _state = value;
                switch(_state)
                {
                    case State.Gold:
                        sprite.SetTexture(spriteTextureGold);
                        AnimGold();    
                        selected = true;                        
                        break;

                    case State.Gray:
                        sprite.SetTexture(spriteTextureGray);
                        selected = true;
                        break;

                    default:
                        sprite.SetTexture(spriteTextureBlank);    
                        selected = false;
                        break;
                }
            }
        }
    }

    public Mode DisplayMode
    {
        get { return _mode; }
        set
        {
            // Once isInvisible is true, every later change is ignored, so callers must set Hidden
            // before raising that flag. Unknown falls to Hidden.
            if(_mode != value && sprite != null && !isInvisible)
            {
                _mode = value;

                switch(_mode)
                {
                    case Mode.Full:
                        sprite.SetDisplayMode(SpriteWithMask.DisplayMode.Full);
                        break;

                    case Mode.Half:
                        sprite.SetDisplayMode(SpriteWithMask.DisplayMode.Half);
                        break;

                    default:
                        sprite.SetDisplayMode(SpriteWithMask.DisplayMode.Hidden);
                        break;
                }
            }
        }
    }

    public enum State
    {
        Unknown,
        Gold,
        Gray,
        Blank
    }

    public enum Mode
    {
        Unknown,
        Hidden,
        Half,
        Full
    }

    public void AnimGold()
    {
        if(sprite!=null)
        {                  
            // The bubble sound plays only when nothing else is playing and the star is Full or
            // Half; hidden stars animate silently.
            if(!CyvibexController.soundControl.IsPlaying())
            {
                if(_mode == Mode.Full || _mode == Mode.Half)                             
                {
                    CyvibexController.soundControl.PlayNewAudioOnce(CyvibexController.soundControl.bubbleApear);
                }
            }

            // Finishing any running tween, with its callbacks, keeps the new animation from
            // starting on a half-scaled or displaced transform.
            if(DOTween.IsTweening(sprite.transform))
            {
                DOTween.Complete(sprite.transform, true);
            }

            sprite.Color = Color.white;
            sprite.transform.DOScale(3f, 0.3f).OnComplete (() => {
                sprite.transform.DOScale(1f, 0.3f);
            });
            // Dips one sprite height down at z -6, then returns to y 0 at z -5, alongside the 3x
            // scale pop.
            sprite.transform.DOLocalMove(new Vector3(sprite.transform.localPosition.x, -sprite.Size.y, -6f), 0.3f).OnComplete (() => {
                sprite.transform.DOLocalMove(new Vector3(sprite.transform.localPosition.x, 0, -5f), 0.3f);
            });
        }
    }
    public void AnimBlank()
    {
        if(sprite!=null)
        {       
            // Ten 0.3 s yoyo loops make five out-and-back pulses, about 3 s. An even count ends at
            // the starting scale and position, and the completion callback resets the grey tint.
            int loops = 10;
            if(DOTween.IsTweening(sprite.transform))
            {
                DOTween.Complete(sprite.transform, true);
            }
            sprite.Color = new Color(0.4f,0.4f,0.4f);
           
            sprite.transform.DOScale(1.5f, 0.3f).SetLoops(loops, LoopType.Yoyo).OnComplete (() => {
                sprite.Color = Color.white;
            });
            sprite.transform.DOLocalMove(new Vector3(sprite.transform.localPosition.x, 0.2f * -sprite.Size.y, -6f), 0.3f).SetLoops(loops, LoopType.Yoyo);
        }
    }
}
