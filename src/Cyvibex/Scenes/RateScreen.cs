/*
 * Runs an animated prompt that asks the player to rate the app. A phone with a character slides
 * up, and stars fly across the screen; each star the player taps drops into the phone. After five
 * catches, a skip or the simplified feature flag, the scene shows yes and no buttons that lead to
 * a rating action, a written feedback dialog or closing. The base scene supplies content through
 * SetBubbles, SetImage, SetText and SetSpineGO, and InitScene then builds everything on a "Phone"
 * transform and starts SlidePhone. Update drives play through float timers and bool flags shared
 * with the coroutines: idle_time launches StarFly, a tap starts StarFall, and the fifth catch
 * starts DoneFiveStars.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;

namespace Cyvibex.Scenes
{
    public class RateScreen : SystemScene
    {
        private AudioSoundControl rate_sounds;
        /// <summary>
        /// The single tappable star reused for every flight; Update's raycast recognises it by the
        /// name "StarFly", and DoneFiveStars destroys it.
        /// </summary>
        private Utils.SunSprite starflyObj;
        /// <summary>
        /// Markers on the phone, cloned from starflyObj with the collider removed and alpha 0; the
        /// one at index star_count is faded in on each catch.
        /// </summary>
        private Utils.SunSprite[] starObj;

        /// <summary>
        /// Static, so all instances share them; InitScene assigns all four again each time it runs.
        /// </summary>
        public static Handlers.ButtonS_UI btn_yes_script;
        public static Handlers.ButtonS_UI btn_no_script;
        public static Handlers.ButtonS_UI btn_back_script;
        public static Handlers.ButtonS_UI btn_skip_script;
        private TaskScripts.BubbleUI_Script girlBubble;
        /// <summary>
        /// Filled by SetText from keyed story images, and null when their key never arrives;
        /// InitScene and the button handlers read them later.
        /// </summary>
        private string btnYesTxt1;
        private string btnYesTxt2;
        private string btnNoTxt;
        private string btnSendTxt;
        private string btnReviewTxt;
        private string bubble1Txt;
        private string bubble1Txt_add;
        private string bubble2Txt;
        private string bubble4Txt;
        private string inputHereTxt;
        private string btnSkipTxt;
        private string welldoneTxt;
        private string giveStarsTxt;
        private string giveReviewTxt;
        private string thanksTxt;
        private string titleTxt;
        private string subtitleTxt;

        /// <summary>
        /// Multiplies every size and position in phone space; SetImage and SetSpineGO lower it to
        /// 0.89 when safeAspect is 0.5 or less.
        /// </summary>
        private float aspectScale = 0.95f;
        /// <summary>
        /// Frames passed with a key to voiceOverAudio.PlayKeyAudio; InitScene sets them only when
        /// voiced system scenes are on.
        /// </summary>
        private Models.TaskParts.storyFrame[] movCamFrames;

        /// <summary>
        /// Update advances each timer only while its own condition holds: idle_time while no star
        /// is flying, smile_time while smiling, needhelp_time while needhelp is set, and skip_time
        /// while show_skip is false.
        /// </summary>
        private float idle_time, // по наступлении порога показываем присмотренные звезды
            smile_time, // по тайм-ауту возвращаемся к idle анимации
            needhelp_time, // по тайм-ауту появляется подсказка как зарабатывать
            skip_time; // таймер появления кнопки Пропустить после начала сбора звезд
        private int star_count; // счетчик упавших в телефон звезд
        private bool flying; // звезда летит по небу
        private bool falling; // звезда падает в телефон
        private bool smiling; // Опа анимация idle на улыбку
        private bool needhelp; // таймер подсказки как зарабатывать
        private bool feedback_asked; // идёт опрос на оценку
        private bool show_skip; // пользователь  устал собирать  звезды и пропустил опрос на оценку
        private bool skip_pressed; // опрос на оценку пропустил, а гений понял как получить все 5 звёзд

        /// <summary>
        /// Sets the length of starObj and the star limit in Update, but InitScene and StarsDssapear
        /// address indices 0 to 4 and StarFall compares with the literal 5, so those places must
        /// agree with it.
        /// </summary>
        public int max_star_count = 5;

        /// <summary>
        /// Handle to the running StarFly, stopped when a tap catches the star or the skip button is
        /// pressed.
        /// </summary>
        private Coroutine StarFlyCo;
        private Transform phoneTrf;
        /// <summary>
        /// Handle to the thank-you close started by the yes button, stopped when the app goes to
        /// the background.
        /// </summary>
        private Coroutine SayThanksCoroutine;
        /// <summary>
        /// Set by the first yes press; OnApplicationStateChange reacts only after that.
        /// </summary>
        private bool isSelectGive;
        /// <summary>
        /// Keeps the area object as the title bubble and hides it until SlidePhone pops it in.
        /// </summary>
        protected override void SetBubbles(Models.Tasks.Task.Area areaData, int i)
        {
            titleBubbleObj = areaData.oArea;
            titleBubbleObj.SetActive(false);
        }

        protected override void SetImage(Texture2D texture, Models.TaskParts.storyImage storyImg, int i)
        {
            // With safeAspect at 0.5 or less, everything in the phone shrinks from the default
            // 0.95 to 0.89.
            if (CyvibexController.safeAspect <= 0.5f)
            {
                aspectScale = 0.89f;
            }

            // Index 0 is the phone and any other index is the hand, as InitScene parents them. At
            // 0.95 the phone quad is 437 by about 810 units, and the hand quad is about 995 by
            // 1023.
            Vector2 quadSize = i == 0 ? new Vector2(460f * aspectScale, 853f * aspectScale) : new Vector2(1047f * aspectScale, 1077f * aspectScale);
            taskAnswerImageObjs[i] = TaskScripts.Common.TaskUtils.CreateSpriteQuad(texture, quadSize);
            // The collider matches the quad, so raycasts can hit the image, and InitScene reads
            // the size back as phoneSize to place the buttons.
            taskAnswerImageObjs[i].AddComponent<BoxCollider>().size = quadSize;
            // Parks the image fully below the screen: its top edge sits one padding under
            // -ScreenHeight/2.
            taskAnswerImageObjs[i].transform.localPosition = new Vector3(0, -CyvibexController.ScreenHeight / 2 - quadSize.y / 2 - CyvibexController.padding, 0);
        }

        protected override void SetText(Models.TaskParts.storyImage storyImg)
        {
            // Each key fills one field, and keys with no match are ignored. A repeated key
            // overwrites the earlier text. keyHint, keyTitle and keySubtitle are matched the same
            // way as the literal keys.
            if (storyImg.key == "BUBBLE1") bubble1Txt = storyImg.textContent;
            else if (storyImg.key == keyHint) bubble1Txt_add = storyImg.textContent;
            else if (storyImg.key == "BUBBLE2") bubble2Txt = storyImg.textContent;
            else if (storyImg.key == "BUBBLE4") bubble4Txt = storyImg.textContent;
            else if (storyImg.key == "GIVE") btnYesTxt1 = storyImg.textContent;
            else if (storyImg.key == "FEEDBACK") btnYesTxt2 = storyImg.textContent;
            else if (storyImg.key == "NO") btnNoTxt = storyImg.textContent;
            else if (storyImg.key == "SEND") btnSendTxt = storyImg.textContent;
            else if (storyImg.key == "INPUTHERE") inputHereTxt = storyImg.textContent;
            else if (storyImg.key == "SKIP") btnSkipTxt = storyImg.textContent;
            else if (storyImg.key == "REVIEW") btnReviewTxt = storyImg.textContent;
            else if (storyImg.key == "WELLDONE") welldoneTxt = storyImg.textContent;
            else if (storyImg.key == "GIVESTARS") giveStarsTxt = storyImg.textContent;
            else if (storyImg.key == "GIVEREVIEW") giveReviewTxt = storyImg.textContent;
            else if (storyImg.key == "THANKS") thanksTxt = storyImg.textContent;
            else if (storyImg.key == keyTitle) titleTxt = storyImg.textContent;
            else if (storyImg.key == keySubtitle) subtitleTxt = storyImg.textContent;
        }

        protected override void SetSpineGO(SkeletAnimControl[] skAnimCtrls)
        {
            if (CyvibexController.safeAspect <= 0.5f)
            {
                aspectScale = 0.89f;
            }

            skeletonAnimCtrls = skAnimCtrls;
            // Spine scale factor: 0.278 × 0.95 ≈ 0.264, or about 0.247 when aspectScale is 0.89.
            // It multiplies the existing scale rather than replacing it.
            float k = 0.278f * aspectScale;
            if (skeletonAnimCtrls != null && skeletonAnimCtrls.Length > 0)
            {
                // Only the first controller is set up here; InitScene later reparents this same
                // one into the phone and uses it as skelAnimCtrl.
                skeletonAnimCtrls[0].name = "SpineGO";
                skeletonAnimCtrls[0].transform.SetParent(transform);
                skeletonAnimCtrls[0].transform.localScale *= k;
                skeletonAnimCtrls[0].PlayAnim(0, "0_idle", true);
            }
            else
                Debug.LogWarning("! skeletonObjs = null , Spine not loaded!");
            // The base handling receives the full array after this local setup.
            base.SetSpineGO(skAnimCtrls);
        }

        private IEnumerator SlidePhone()
        {
            // Horizontal sway amplitude in local units, used both by the first move and by the
            // endless loop.
            float wide = 30;
            // First moves the phone to x = -30. On completion it glides down to a tenth of the
            // screen height below centre, using PERCENT_WIDTH_TO_MOVE_IN as the duration, and
            // clears idle_time so the first star waits a full 0.8 s from there.
            phoneTrf.DOLocalMove(new Vector3(-wide, 0, phoneTrf.localPosition.z), 0.55f).OnComplete(delegate ()
            {
                phoneTrf.DOLocalMove(new Vector3(-wide, -0.1f * CyvibexController.ScreenHeight, phoneTrf.localPosition.z), PERCENT_WIDTH_TO_MOVE_IN);
                idle_time = 0;
                _loaded = true;
            }
            );

            yield return new WaitForSeconds(0.6f);
            // Endless yoyo sway towards (30, -26) with a 5 degree tilt; nothing in this scene
            // stops these tweens.
            phoneTrf.DOLocalMove(new Vector3(wide, -26, phoneTrf.localPosition.z), 1.5f).SetEase(Ease.InOutSine).SetLoops(-1, LoopType.Yoyo);
            phoneTrf.DOLocalRotate(new Vector3(0, 0, 5), 1.5f).SetEase(Ease.InOutSine).SetLoops(-1, LoopType.Yoyo);

            yield return new WaitForSeconds(.1f);
            titleBubbleObj.SetActive(true);
            TitleBubbleShow();
            yield return new WaitForSeconds(.2f);

            // The back button was created at zero scale in InitScene, so it first becomes visible
            // here.
            btn_back_script.gameObject.transform.DOScale(Vector3.one, 0.5f).SetEase(Ease.OutBack);

            // In simplified mode there is no star collecting: DoneFiveStars goes straight to the
            // review prompt, and show_skip stays true so skip_time does not accumulate.
            if (Common.Features.HasFlag("simplifiedRateScene"))
            {
                needhelp = false;
                show_skip = true;

                StartCoroutine(DoneFiveStars());
            }
            else
            {
                yield return new WaitForSeconds(0.6f);
                if (rate_sounds) rate_sounds.PlayNewAudioOnce(rate_sounds.bubbleApear);
                girlBubble.DoFade(1, PERCENT_WIDTH_TO_MOVE_IN);

                yield return new WaitForSeconds(0.2f);
                if (isVoiceSystemScenes)
                {
                    CyvibexController.voiceOverAudio.PlayKeyAudio(movCamFrames, "BUBBLE1");
                }

                yield return new WaitForSeconds(.5f);
                // Clears flying only when no StarFly has started yet, so a flight already under
                // way is not marked finished; with flying false, Update counts idle_time towards
                // the first star.
                if (StarFlyCo == null) flying = false;
                // Lets skip_time accumulate, so Update shows the skip button 2.3 s later.
                show_skip = false;
            }

            yield return null;
        }

        /// <summary>
        /// Pops the title bubble from near-zero to full scale with an overshoot ease.
        /// </summary>
        private void TitleBubbleShow()
        {
            titleBubbleObj.transform.localScale = CyvibexController.nearZeroVector;
            titleBubbleObj.transform.DOScale(new Vector3(1, 1, 1), 0.5f).SetEase(Ease.OutBack);
        }

        /// <summary>
        /// Moves starflyObj in a straight line from one side of the screen to the other, choosing
        /// the side at random.
        /// </summary>
        private IEnumerator StarFly()
        {
            starflyObj.Color = Color.white;
            bool fromLeft = Random.value > 0.5f;
            // Start and end lie two star widths outside the left and right edges. Each y is drawn
            // separately in [-180, ScreenHeight/2 - 180], so the path is usually slanted, and z is
            // 15 in front of the phone.
            Vector3 start_pos = fromLeft ?
                new Vector3(-CyvibexController.ScreenWidth / 2 - starflyObj.Size.x * 2, CyvibexController.ScreenHeight / 2 * Random.value - 180, phoneTrf.localPosition.z - 15) :
                new Vector3(CyvibexController.ScreenWidth / 2 + starflyObj.Size.x * 2, CyvibexController.ScreenHeight / 2 * Random.value - 180, phoneTrf.localPosition.z - 15);
            Vector3 finish_pos = fromLeft ?
                new Vector3(CyvibexController.ScreenWidth / 2 + starflyObj.Size.x * 2, CyvibexController.ScreenHeight / 2 * Random.value - 180, phoneTrf.localPosition.z - 15) :
                new Vector3(-CyvibexController.ScreenWidth / 2 - starflyObj.Size.x * 2, CyvibexController.ScreenHeight / 2 * Random.value - 180, phoneTrf.localPosition.z - 15);

            starflyObj.transform.localPosition = start_pos;
            // Both values are set before the first yield, so Update stops counting idle_time and
            // does not start a second flight in the next frame.
            flying = true;
            idle_time = 0;

            while (Vector2.Distance(starflyObj.transform.localPosition, finish_pos) > 5)
            {
                // Speed is drawn again every frame between 100 and 1300 units per second, so the
                // pace jitters. The loop ends once the star is within 5 units of the target,
                // measured in x and y only.
                starflyObj.transform.localPosition = Vector3.MoveTowards(starflyObj.transform.localPosition, finish_pos, (100 + 1200 * Random.value) * Time.deltaTime);
                starflyObj.transform.rotation = Quaternion.Euler(new Vector3(0, 0, starflyObj.transform.rotation.eulerAngles.z + (10 + 200 * Random.value) * Time.deltaTime));
                yield return null;
            }
            
            // When a flight ends uncaught, flying is cleared, so idle_time climbs again and
            // another flight starts 0.8 s later while fewer than five stars are caught.
            flying = false;
            yield return null;
        }

        /// <summary>
        /// Pulls the tapped star down into the phone while fading it, records the catch and moves
        /// the dialogue on according to the catch count.
        /// </summary>
        private IEnumerator StarFall()
        {
            if (rate_sounds) rate_sounds.PlayRandomAudio(rate_sounds.swipes, "swipe_");
            Vector3 finish_pos = phoneTrf.localPosition;
            // The first catch ends the hint timer for good, because only InitScene sets needhelp
            // true.
            needhelp = false;

            // star_count has not been increased yet, so this matches the fifth catch (count 4 of
            // 5), and the skip button shrinks away at that point.
            if (show_skip && btn_skip_script != null && star_count >= max_star_count - 1)
            {
                show_skip = false;
                btn_skip_script.gameObject.transform.DOScale(CyvibexController.nearZeroVector, 0.2f);
            }

            // With show_skip false, the skip button appears only after 2.3 s without a catch.
            skip_time = 0;
            needhelp_time = 0;
            // The target is 150 units below the phone's centre, near the row of markers.
            finish_pos = new Vector2(finish_pos.x, finish_pos.y - 150);
            if (starflyObj != null)
            {
                float total = Vector2.Distance(starflyObj.transform.localPosition, finish_pos);
                while (Vector2.Distance(starflyObj.transform.localPosition, finish_pos) > 5f)
                {
                    starflyObj.transform.localPosition = Vector3.MoveTowards(starflyObj.transform.localPosition, finish_pos, 1200 * Time.deltaTime);
                    starflyObj.transform.rotation = Quaternion.Euler(new Vector3(0, 0, starflyObj.transform.rotation.eulerAngles.z + (10 + 200 * Random.value) * Time.deltaTime));
                    // Alpha equals the share of the distance still left: with a total of 600 and
                    // 300 remaining it is 0.5, and it falls to about 0 on arrival.
                    starflyObj.Color = new Color(1, 1, 1, Vector2.Distance(starflyObj.transform.localPosition, finish_pos) / total);
                    yield return null;
                }
            }
            
            // Clearing both flags lets taps count again and lets idle_time resume towards the next
            // flight.
            flying = false;
            falling = false;
            // The marker is revealed before the count rises, so catch 1 lights index 0, the centre
            // star.
            if (starObj != null && starObj[star_count] != null)
                starObj[star_count].DoFade(1, 0.5f);
            star_count++;

            if (girlBubble != null)
            {
                // Catch 1 hides the opening line, catch 3 shows the second line with its voice,
                // and catch 4 hides it again.
                switch (star_count)
                {
                    case 1: girlBubble.DoFade(0, PERCENT_WIDTH_TO_MOVE_IN); break;
                    case 3:
                        if (rate_sounds) rate_sounds.PlayNewAudioOnce(rate_sounds.bubbleApear);
                        girlBubble.BubbleAllUpdate(bubble2Txt);
                        girlBubble.DoFade(1, PERCENT_WIDTH_TO_MOVE_IN);

                        yield return new WaitForSeconds(.25f);
                        if (isVoiceSystemScenes)
                        {
                            CyvibexController.voiceOverAudio.PlayKeyAudio(movCamFrames, "BUBBLE2");
                        }
                        break;
                    case 4: girlBubble.DoFade(0, PERCENT_WIDTH_TO_MOVE_IN); break;
                }
            }

            // Catches before the fifth play the smile, which Update returns to idle after 2 s.
            if (skelAnimCtrl != null && star_count < 5)
            {
                skelAnimCtrl.SkeletonAnimation.AnimationName = "1_smile";
                smiling = true;
            }
            
            // The fifth catch hands over to DoneFiveStars, and setting show_skip stops the skip
            // timer.
            if (star_count == 5)
            {
                StartCoroutine(DoneFiveStars());
                show_skip = true;
            }
            yield return null;
        }

        /// <summary>
        /// Ends star collecting and puts up the final prompt with the yes and no buttons.
        /// </summary>
        private IEnumerator DoneFiveStars()
        {
            needhelp = false;
            needhelp_time = 0;
            // Setting flying stops idle_time, so Update launches no further flights.
            flying = true;
            idle_time = 0;

            if (starflyObj != null) Destroy(starflyObj.gameObject);
            bool askReview = false;

            // пользователь пропустил сбор звёзд или включён упрощённый режим
            if (skip_pressed || Common.Features.HasFlag("simplifiedRateScene"))
            {
                askReview = true;
                // After a skip or in simplified mode, all markers light up at once and the skip
                // button shrinks and is deactivated.
                foreach (Utils.SunSprite p in starObj) p.DoFade(1, 0.5f);
                btn_skip_script.gameObject.transform.DOScale(CyvibexController.nearZeroVector, 0.5f).OnComplete(delegate () { btn_skip_script.gameObject.SetActive(false); });
            }

            if (skelAnimCtrl != null)
            {
                Spine.Unity.SkeletonAnimation skAnim = skelAnimCtrl.SkeletonAnimation;
                smiling = false;
                // Restarts the thumbs-up animation at time 0 on a cleared track; Update switches
                // to "3_thumb" near its end.
                skAnim.state.ClearTracks();
                skAnim.AnimationName = "2_thumb";
                ti = skAnim.state.GetCurrent(0);
                ti.TrackTime = 0;
                skAnim.timeScale = 1;
                skAnim.loop = true;
            }

            yield return new WaitForSeconds(PERCENT_WIDTH_TO_MOVE_IN);

            // After a full collection the bubble shows the well-done line and, 1.3 s later, the
            // ask-for-stars line. On the review path it shows the review line, and the yes caption
            // becomes the review text.
            if (!askReview)
            {
                if (rate_sounds) rate_sounds.PlayNewAudioOnce(rate_sounds.lessonFinishedClip);
                girlBubble.BubbleAllUpdate(welldoneTxt);
                girlBubble.DoFade(1, PERCENT_WIDTH_TO_MOVE_IN);

                yield return new WaitForSeconds(1.3f);
                girlBubble.BubbleAllUpdate(giveStarsTxt);
                girlBubble.DoFade(1, PERCENT_WIDTH_TO_MOVE_IN);
                yield return new WaitForSeconds(0.25f);
                if (isVoiceSystemScenes)
                {
                    CyvibexController.voiceOverAudio.PlayKeyAudio(movCamFrames, "GIVESTARS");
                }
            }
            else
            {
                if (rate_sounds) rate_sounds.PlayNewAudioOnce(rate_sounds.bubbleApear);
                girlBubble.BubbleAllUpdate(giveReviewTxt);
                btn_yes_script.ButtonCaptionText = btnReviewTxt;
                girlBubble.DoFade(1, PERCENT_WIDTH_TO_MOVE_IN);
                yield return new WaitForSeconds(0.25f);
                if (isVoiceSystemScenes)
                {
                    CyvibexController.voiceOverAudio.PlayKeyAudio(movCamFrames, "GIVEREVIEW");
                }
            }
            yield return new WaitForSeconds(.45f);
            if (rate_sounds) rate_sounds.PlayNewAudioOnce(rate_sounds.dragSound);
            // Yes pops to full size; 0.2 s later no pops to 0.89 of full size.
            btn_yes_script.gameObject.transform.DOScale(new Vector3(1f, 1f, 1f), 0.45f).SetEase(Ease.OutBack);
            yield return new WaitForSeconds(0.2f);

            if (rate_sounds) rate_sounds.PlayNewAudioOnce(rate_sounds.dragSound);
            btn_no_script.gameObject.transform.DOScale(new Vector3(0.89f, 0.89f, 1f), 0.52f).SetEase(Ease.OutBack);

            yield return null;
        }

        /// <summary>
        /// After 0.6 s, fades the markers out with different durations so they vanish one by one:
        /// index 2 first at 0.5 s and index 3 last at 1.7 s.
        /// </summary>
        private IEnumerator StarsDssapear()
        {
            yield return new WaitForSeconds(0.6f);
            starObj[0].DoFade(0, 0.7f);
            starObj[1].DoFade(0, 1.2f);
            starObj[2].DoFade(0, 0.5f);
            starObj[3].DoFade(0, 1.7f);
            starObj[4].DoFade(0, 0.9f);
            yield return null;
        }

        protected override string sceneName()
        {
            return "rate";
        }

        protected override void InitScene()
        {
            // Title and subtitle are joined into one string with the subtitle in square brackets,
            // the same form the hint in Update uses.
            titleBubbleObj.GetComponentInChildren<TaskScripts.BubbleUI_Script>(true).BubbleAllUpdate(titleTxt + "[" + subtitleTxt + "]", "", default(Vector2), false);

            // Phone images, markers, character, buttons and bubble are all parented here, so
            // SlidePhone's tweens move them together.
            GameObject obj = new GameObject("Phone");
            phoneTrf = obj.transform;
            phoneTrf.SetParent(transform);
            // Starts well below centre; SlidePhone later raises it to -0.1 of the screen height.
            phoneTrf.localPosition = new Vector3(0, -0.84f * CyvibexController.ScreenHeight * aspectScale, -10);
            if (isVoiceSystemScenes)
            {
                Models.Tasks.TaskAnimatedStory dataRateScreenScene = (Models.Tasks.TaskAnimatedStory)CurrentTask;
                if (dataRateScreenScene != null)
                {
                    movCamFrames = new Models.TaskParts.storyFrame[dataRateScreenScene.FramesData.Length];
                    movCamFrames = dataRateScreenScene.FramesData;
                }

            }
            Transform phoneSprite = null;
            // Both images are required. Without them, setup returns before the stars, buttons and
            // SlidePhone are created.
            if (taskAnswerImageObjs[0] != null && taskAnswerImageObjs[1] != null)
            {
                phoneSprite = taskAnswerImageObjs[0].transform;
                phoneSprite.name = "PhoneSprite";
                phoneSprite.SetParent(phoneTrf);
                phoneSprite.localPosition = new Vector3(0, 0, -0.5f);
                Transform hand = taskAnswerImageObjs[1].transform;
                hand.name = "Hand";
                hand.SetParent(phoneTrf);
                hand.localPosition = new Vector3(160.32f * aspectScale, -189.12f * aspectScale, -1f);
            }
            else
            {
                Debug.LogWarning("Not images for scene! exit.");
                return;
            }

            // GLOBAL
            flying = false;
            smiling = false;
            needhelp = true;
            feedback_asked = false;
            show_skip = true;
            skip_pressed = false;
            rate_sounds = CyvibexController.soundControl;

            // The flying star hangs under the scene, not the phone, so the phone's sway does not
            // carry it. Its 130-radius collider is larger than the 100-unit sprite, which widens
            // the tap target.
            starflyObj = Utils.SunSprite.CreateSpriteFromTexture("StarFly", phoneTrf.parent, new Vector2(100, 100), "Textures/star");
            starflyObj.gameObject.AddComponent<SphereCollider>().radius = 130;
            // Parked off-screen to the left until StarFly positions it.
            starflyObj.transform.localPosition = new Vector3(-CyvibexController.ScreenWidth - starflyObj.Size.x, 122, -15);
            starObj = new Utils.SunSprite[max_star_count];

            for (int i = 0; i < starObj.Length; i++)
            {
                // Each marker is a clone of the flying star, shrunk to 36 units and stripped of
                // its collider so taps cannot hit it. It stays fully transparent until caught.
                starObj[i] = Instantiate(starflyObj);
                starObj[i].Size = new Vector2(36, 36);
                Destroy(starObj[i].GetComponent<SphereCollider>());
                starObj[i].name = "PhoneStar";
                starObj[i].transform.SetParent(phoneTrf);
                starObj[i].Color = new Color(1, 1, 1, 0);
            }

            // Markers form a shallow arc around y = -150, ordered centre, inner left, inner right,
            // outer right, outer left, which is also the order in which catches reveal them.
            starObj[0].transform.localPosition = new Vector3(0 * aspectScale, -152 * aspectScale, -4);
            starObj[1].transform.localPosition = new Vector3(-55 * aspectScale, -150 * aspectScale, -4);
            starObj[2].transform.localPosition = new Vector3(55 * aspectScale, -150 * aspectScale, -4);
            starObj[3].transform.localPosition = new Vector3(108 * aspectScale, -139 * aspectScale, -4);
            starObj[4].transform.localPosition = new Vector3(-108 * aspectScale, -139 * aspectScale, -4);

            // Needs SetSpineGO to have supplied at least one controller.
            skelAnimCtrl = skeletonAnimCtrls[0];
            skelAnimCtrl.transform.SetParent(phoneTrf);
            skelAnimCtrl.transform.localPosition = new Vector3(-8 *aspectScale, -128 * aspectScale, -3);

            // The phone quad size from SetImage (437 × ~810 at 0.95) anchors every button position
            // below.
            Vector2 phoneSize = phoneSprite.GetComponent<BoxCollider>().size;

            // кнопка закрытия
            btn_back_script = Handlers.ButtonS_UI.CreateButtonS(phoneTrf,
                new Vector3(phoneSize.x / 2 - CyvibexController.padding * 6 / 3, phoneSize.y / 2 - CyvibexController.padding * 6 / 3, -CyvibexController.padding),
               CyvibexController.ButtonTypes.Close, CyvibexController.ButtonColors.Yellow, "", 0);
            // SlidePhone scales this button up; pressing it closes the scene with "back".
            btn_back_script.gameObject.transform.localScale = Vector3.zero;
            btn_back_script.SubscribeOnButtonClick(delegate (int n) { CloseScene(false, "back"); });

            // The skip button sits 36 units below the yes button, in the lower part of the phone.
            btn_skip_script = Handlers.ButtonS_UI.CreateButtonS(phoneTrf,
                new Vector3(0, -(phoneSize.y / 3 - 19), -12),
                CyvibexController.ButtonTypes.NoIcon, new Vector2(270, 64), CyvibexController.ButtonColors.Blue, btnSkipTxt, 0);
            btn_skip_script.gameObject.transform.localScale = CyvibexController.nearZeroVector;
            // Skip sets skip_pressed, halts the current flight and jumps to DoneFiveStars, which
            // then takes the review path.
            btn_skip_script.SubscribeOnButtonClick(delegate (int n)
            {
                skip_pressed = true;
                StopCoroutine(StarFlyCo);
                StartCoroutine(DoneFiveStars());
            });

            btn_yes_script = Handlers.ButtonS_UI.CreateButtonS(phoneTrf,
                new Vector3(0, -(phoneSize.y / 3 - 55), -3),
                CyvibexController.ButtonTypes.NoIcon, new Vector2(300, 64), CyvibexController.ButtonColors.Blue, btnYesTxt1, 0);
            btn_yes_script.gameObject.transform.localScale = CyvibexController.nearZeroVector;
            // The first press performs the offered action and schedules the thank-you close. Once
            // the no button has set feedback_asked, the same button opens the written feedback
            // dialog instead.
            btn_yes_script.SubscribeOnButtonClick(delegate (int n)
            {
                // yes - оценить / поделиться
                if (!feedback_asked)
                {
                    isSelectGive = true;
                    SayThanksCoroutine = StartCoroutine(SayThanksIe(2.5f));
                    CyvibexController.voiceOverAudio.StopAudio();
                    if (skip_pressed)
                    {
                        // The action label depends only on skip_pressed.
                        ActionOnScene(true, "review");
                    }
                    else
                    {
                        ActionOnScene(true, "stars");
                    }
                }
                else
                {
                    titleBubbleObj.SetActive(false);
                    // The dialog opens only when no custom dialog instance exists. Confirming it
                    // closes the scene and reports the length of the typed text, not the text
                    // itself.
                    if (Utils.CustomDialog.isInstance == false)
                    {
                        Utils.ReportDialog.Instance.CreateObj(transform, new Vector2(CyvibexController.ScreenWidth * 0.9f, CyvibexController.ScreenHeight * 0.7f), new Vector3(0, 0, CyvibexController.inputDialogPosZ), inputHereTxt, btnSendTxt, L10n.Localization.Translate("Cancel"), "RateScreen:");
                        Utils.ReportDialog.Instance.SubscribeToOkButtonClick(delegate () { CloseScene(true, "feedback", Utils.ReportDialog.Instance.Text.Length.ToString()); });
                        if (isVoiceSystemScenes)
                        {
                            CyvibexController.voiceOverAudio.PlayKeyAudio(movCamFrames, "INPUTHERE");
                        }
                    }
                }
            });

            btn_no_script = Handlers.ButtonS_UI.CreateButtonS(phoneTrf,
                new Vector3(0, btn_yes_script.transform.localPosition.y - CyvibexController.padding * 1.2f - 64, -5),
                CyvibexController.ButtonTypes.NoIcon, new Vector2(270, 64), CyvibexController.ButtonColors.Red, btnNoTxt, 0);
            btn_no_script.gameObject.transform.localScale = CyvibexController.nearZeroVector;
            // The first no switches to a second question: new line, yes caption set to the
            // feedback text, asking animation and fading markers. A second no closes the scene
            // with "no".
            btn_no_script.SubscribeOnButtonClick(delegate (int n)
            {
                // no - отмена, закрыть
                if (!feedback_asked)
                {
                    feedback_asked = true;
                    if (rate_sounds) rate_sounds.PlayNewAudioOnce(rate_sounds.bubbleApear);
                    girlBubble.BubbleAllUpdate(bubble4Txt);
                    btn_yes_script.ButtonCaptionText = btnYesTxt2;
                    girlBubble.DoFade(1, PERCENT_WIDTH_TO_MOVE_IN);

                    if (skelAnimCtrl != null)
                    {
                        skelAnimCtrl.SkeletonAnimation.AnimationName = "4_ask";
                    }
                    if (isVoiceSystemScenes)
                    {
                        CyvibexController.voiceOverAudio.PlayKeyAudio(movCamFrames, "BUBBLE4");
                    }
                    StartCoroutine(StarsDssapear());
                }
                else
                {
                    CloseScene(false, "no");
                }
            });

            // окошко с репликой
            Vector3 bubPos = new Vector3(0, phoneSize.y / 2 - 180, -3);
            // Created with the opening line and faded to 0 at once; SlidePhone fades it in unless
            // simplified mode is on.
            girlBubble = TaskScripts.BubbleUI_Script.Create(bubble1Txt, new Vector2(320, 140), "GirlBubble", phoneTrf, -3, false, 0f, 70, Vector4.one * CyvibexController.padding,
                "Textures/white_bubble", Color.white, new Color(PERCENT_WIDTH_TO_MOVE_IN, PERCENT_WIDTH_TO_MOVE_IN, PERCENT_WIDTH_TO_MOVE_IN, 1f), default(Color), false, TaskScripts.Common.TaskUtils.Anchor.UpperCenter, "");
            bubbleObj = girlBubble.gameObject;
            girlBubble.SetTextAligement(TextAnchor.MiddleCenter);
            girlBubble.ForceSetFontSize(40, 10);
            bubbleObj.transform.localPosition = bubPos;
            girlBubble.DoFade(0, 0.01f);

            // The entry runs as a coroutine, while _loaded is set here at once, so Update's timers
            // already run during the slide.
            StartCoroutine(SlidePhone());
            _loaded = true;
        }

        /// <summary>
        /// Shows the thanks line, waits, fades the bubble in and closes the scene with no action.
        /// OnApplicationStateChange restarts it with a 1 s delay.
        /// </summary>
        private IEnumerator SayThanksIe(float delay)
        {
            girlBubble.BubbleAllUpdate(thanksTxt);
            yield return new WaitForSeconds(delay);
            girlBubble.DoFade(1, PERCENT_WIDTH_TO_MOVE_IN);
            yield return new WaitForSeconds(0.4f);
            CloseSceneNoAction();
        }

        private void OnEnable()
        {
            // Paired with the unsubscribe in OnDisable, so the handler does not outlive the
            // enabled scene.
            AppStateController.OnAppStateChangeEvent += OnApplicationStateChange;

        }

        private void OnDisable()
        {
            AppStateController.OnAppStateChangeEvent -= OnApplicationStateChange;
        }

        /// <summary>
        /// Acts only after a yes press. Going to the background stops the pending close, and coming
        /// back starts a new one with a 1 s delay; that new coroutine is not stored in
        /// SayThanksCoroutine.
        /// </summary>
        private void OnApplicationStateChange(bool isBackground, string flavor)
        {
            if(isSelectGive == true)
            {
                if (isBackground)
                {
                    if (SayThanksCoroutine != null)
                    {
                        StopCoroutine(SayThanksCoroutine);
                    }
                }
                else
                {
                    StartCoroutine(SayThanksIe(1f));
                }
            }
        }

        /// <summary>
        /// Per-frame driver: it gates on the base update and _loaded, advances the timers, launches
        /// flights, shows the hint and skip button, handles taps and steps the Spine animations.
        /// </summary>
        void Update()
        {
            if (!InitBaseTaskUpdate(false, true)) return;

            // Searches for an object named "oHelper" and hides it every frame, even before the
            // scene is loaded.
            GameObject helperObj = GameObject.Find("oHelper");
            if (helperObj != null) helperObj.SetActive(false);

            if (!_loaded) return;

            if (!flying) idle_time += Time.deltaTime;

            if (smiling) smile_time += Time.deltaTime;

            if (needhelp) needhelp_time += Time.deltaTime;

            if (!show_skip) skip_time += Time.deltaTime;

            // A flight starts after 0.8 s with no star flying while fewer than five are caught;
            // StarFly clears idle_time on its first frame, so only one flight starts.
            if (idle_time > 0.8f && star_count < starObj.Length)
                StarFlyCo = StartCoroutine(StarFly());

            // After 7 s without a catch, the hint is appended in brackets to the bubble's current
            // text, once.
            if (needhelp_time > 7 && needhelp)
            {
                needhelp = false;
                needhelp_time = 0;
                if (rate_sounds) rate_sounds.PlayNewAudioOnce(rate_sounds.bubbleApear);
                girlBubble.BubbleAllUpdate(girlBubble.GetTitleText + "[" + bubble1Txt_add + "]");
                if(isVoiceSystemScenes)
                {
                    CyvibexController.voiceOverAudio.PlayKeyAudio(movCamFrames, keyHint);
                }
            }

            if (skip_time > 2.3f && !show_skip)
            {
                show_skip = true;
                btn_skip_script.gameObject.transform.DOScale(new Vector3(0.8f, 0.8f, 1f), 0.5f).SetEase(Ease.OutBack);
            }

            // A tap counts only on the flying star while no fall is running, hit by a ray from the
            // camera through posMouse within RayDistance.
            if (InputS.GetMouseButtonDown(0))
            {
                RaycastHit hitInfo;
                Physics.Raycast(CyvibexController.mainCamera.ScreenPointToRay(posMouse), out hitInfo, CyvibexController.RayDistance);
                if (flying && !falling && hitInfo.collider != null && hitInfo.collider.gameObject.name == "StarFly")
                {
                    falling = true;
                    StopCoroutine(StarFlyCo);
                    StartCoroutine(StarFall());
                }
            }

            if(skelAnimCtrl != null)
            {
                Spine.Unity.SkeletonAnimation skAnim = skelAnimCtrl.SkeletonAnimation;
                
                // The smile lasts 2 s before the idle animation returns.
                if (smiling && smile_time > 2)
                {
                    skAnim.AnimationName = "0_idle";
                    smiling = false;
                    smile_time = 0;
                }

                // One-shot animations chain into their follow-ups, "2_thumb" to "3_thumb" and
                // "4_ask" to "5_ask", once track 0 is within 0.1 s of its end.
                if (skAnim.AnimationName == "2_thumb")
                {
                    ti = skAnim.state.GetCurrent(0);

                    if (ti.TrackTime > (ti.AnimationEnd - 0.1f))
                    {
                        skAnim.state.ClearTracks();
                        skAnim.AnimationName = "3_thumb";
                    }
                }


                if (skAnim.AnimationName == "4_ask")
                {
                    ti = skAnim.state.GetCurrent(0);
                    if (ti.TrackTime > (ti.AnimationEnd - 0.1f))
                    {
                        skAnim.state.ClearTracks();
                        skAnim.AnimationName = "5_ask";
                    }
                }
            
            }

        }
    }
}
