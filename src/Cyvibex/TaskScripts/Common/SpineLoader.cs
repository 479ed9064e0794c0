/*
 * Loads Spine skeletons at runtime from atlas text, atlas textures and skeleton JSON, then builds
 * one SkeletonAnimation GameObject per skeleton under this component's transform and passes the
 * resulting SkeletAnimControl array to a callback (null on failure). LoadSpineSkeletons fetches
 * the three inputs of each skeleton through Storage and polls until all have arrived, while
 * CreateSkeletonObjFromLocal reads them from Resources. Both paths then run the
 * LoadAnimatedSkeletons coroutine: create the assets, load the audio named in skeleton events,
 * then AddColliderAttribute, which decorates bounding-box slots by name, fits scale and
 * initialises animations. The arrays skAnimCtrls, skeletonDataAssets and atlasAssets share one
 * index per skeleton and are reused by the crystal helpers afterwards. The static entry points put
 * the coroutines on a SpineLoader attached to the parent object, reusing one that is already
 * there.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Spine.Unity;
using Cyvibex.Utils;
using Cyvibex.IO;
using Cyvibex.Models.TaskParts;
using System.Text;
using Cyvibex.Common;
using DG.Tweening;

namespace Cyvibex.TaskScripts.Common
{
    /// <summary>
    /// http://ea.esotericsoftware.com/en/spine-unity-documentation/spine-runtimes-guide
    /// </summary>
    public class SpineLoader : MonoBehaviour
    {
        #region old
        /// <summary>
        /// Realtime stamp taken at the start of each skeleton's asset creation;
        /// LoadAnimatedSkeleton subtracts it to write the "CreateInstance time" line into sLog.
        /// </summary>
        private float loadStart;
        /// <summary>
        /// Text log built up during loading (the asset's own log plus timings); OnGUI draws it when
        /// guiShow is true.
        /// </summary>
        private string sLog = "";
        /// <summary>
        /// One data asset per skeleton, at the same index as skAnimCtrls; GetAudioPathsFromEvents
        /// reads it by that index after the skeleton is initialised.
        /// </summary>
        private SkeletonDataAsset[] skeletonDataAssets;
        private SpineAtlasAsset[] atlasAssets;
        /// <summary>
        /// Fallback material, loaded in Awake, that is copied when a material cannot be built from
        /// the Spine/Skeleton shader.
        /// </summary>
        private Material skeletonMat;
        Rect rectImageArea;
        GameObject bgImageArea;
        /// <summary>
        /// Controls from the most recent load on this component; SetShowCrystal and
        /// SetCrystalsBlink work on this array, so a later load on the same parent replaces what
        /// they see.
        /// </summary>
        SkeletAnimControl[] skAnimCtrls;
        Rect rectHeaderArea;
        GameObject bgHeaderArea;
        GameObject phrTextObj;
        #endregion

        /// <summary>
        /// Assigned from the _animGroups argument inside the texture callback of LoadSkeletonsIe,
        /// and passed to every control's InitAnimations at the end of AddColliderAttribute.
        /// </summary>
        public animGroup[] animGroups = null;
        /// <summary>
        /// Entries whose bboxName equals a bounding-box slot name get a pulsing point button in
        /// AddColliderAttribute.
        /// </summary>
        public storyImage[] taskStoryImages = null;


        /// <summary>
        /// Local z step between successive bounding-box objects of one skeleton: the first box gets
        /// -0.01, the second -0.02, and so on.
        /// </summary>
        float zSpacing = 0.01f;

        #region Unity Methods

        private void Awake()
        {
            // Runs before any load coroutine on this component, so the fallback in
            // LoadAnimatedSkeleton can use skeletonMat.
            skeletonMat = Resources.Load<Material>("Materials/spineSkeleton");
        }


        #endregion

        #region load with animations, etc.
        /// <summary>
        /// Only switches the sLog label in OnGUI.
        /// </summary>
        bool guiShow = false;



        /// <summary>
        /// Load spines from remote-->local--> store animated spine gameObj to string , clean memory
        /// </summary>
        /// <param name="parentObj"></param>
        /// <param name="spineObjects"></param>
        /// <param name="callback"></param>
        /// <param name="SizeBgIfUseReferenceHeight"></param>
        /// <param name="animGroups"></param>
        /// <param name="animBindings"></param>
        /// <returns></returns>
        public static SpineLoader LoadSpineSkeletons(GameObject parentObj, prSpine[] spineObjects, Action<SkeletAnimControl[]> callback, Vector2 SizeBgIfUseReferenceHeight = default(Vector2), animGroup[] animGroups = null, animBinding[] animBindings = null)
        {
            // Reusing an existing SpineLoader keeps coroutines and skAnimCtrls on parentObj. A
            // second call on the same parent starts a parallel load that overwrites the shared
            // arrays.
            SpineLoader sl = parentObj.GetComponent<SpineLoader>();
            if (sl == null)
                sl = parentObj.AddComponent<SpineLoader>();

            // Returns at once; the controls arrive later through callback, which gets null on any
            // failure or timeout.
            sl.LoadSkeletons(spineObjects, animGroups, animBindings, SizeBgIfUseReferenceHeight, callback);
            return sl;
        }

        private void LoadSkeletons(prSpine[] spineObjects, animGroup[] animGroups, animBinding[] animBindings, Vector2 SizeBgIfUseReferenceHeight, Action<SkeletAnimControl[]> callback)
        {
            StartCoroutine(LoadSkeletonsIe(spineObjects, animGroups, animBindings, SizeBgIfUseReferenceHeight, callback));
        }


        /// <summary>
        /// Starts, for each skeleton, three asynchronous loads (textures, atlas text, JSON), each
        /// counting into doneCallbacks, then yields frame by frame until all have reported. Only
        /// then does it build the skeletons.
        /// </summary>
        IEnumerator LoadSkeletonsIe(prSpine[] spineObjects, animGroup[] _animGroups, animBinding[] animBindings, Vector2 SizeBgIfUseReferenceHeight, Action<SkeletAnimControl[]> callback)
        {
            // A null list is reported through callback(null) before the first yield, so the
            // callback runs synchronously inside LoadSpineSkeletons.
            if (spineObjects == null)
            {
                Debug.LogWarning("No spineObjects -> quit");
                callback(null);
                yield break;
            }

            // Locals captured by the Storage callbacks below; the polling loop reads loadError and
            // doneCallbacks each frame.
            bool loadError = false;
            SkeletonData[] skeletons = new SkeletonData[spineObjects.Length];
            float elapsedTime = 0;
            int texsMemory = 0;
            int doneCallbacks = 0;
            // Three callbacks are expected per skeleton (textures, atlas data, JSON), so two
            // skeletons must reach doneCallbacks == 6.
            int maxCallbacks = skeletons.Length * 3;
            for (int idx = 0; idx < skeletons.Length; idx++)
            {
                // A for loop variable is one variable shared across iterations in C#, so this copy
                // gives each lambda its own index; without it every callback would use
                // skeletons.Length.
                int i = idx;
                // An entry that lists texture files but has no atlas data path aborts the whole
                // batch before any load for it starts.
                if (spineObjects[i].dataPath == null && spineObjects[i].texturePaths.Length > 0)
                {
                    Debug.LogWarning("No spineObjects data  -> exit");
                    callback(null);
                    yield break;
                }
                // On success this fills the skeleton's textures, base file names, animation names,
                // AllInOne flag and bindings. A null texture array sets loadError, which the
                // polling loop turns into callback(null).
                Storage.GetTextures(spineObjects[i].texturePaths, (textures) =>
                {
                    if (textures == null)
                    {
                        loadError = true;
                        return;
                    }
                    skeletons[i].atlasTextures = new Texture2D[spineObjects[i].texturePaths.Length];
                    skeletons[i].atlasTextures = textures;
                    // names parallels texturePaths. LoadAnimatedSkeleton renames each texture with
                    // it, and names[0] becomes the GameObject name.
                    skeletons[i].names = new string[spineObjects[i].texturePaths.Length];
                    for (int j = 0; j < spineObjects[i].texturePaths.Length; j++)
                    {
                        skeletons[i].names[j] = Path.GetFileNameWithoutExtension(spineObjects[i].texturePaths[j]);
                        // Estimates 4 bytes per pixel; a 1024x1024 texture adds 4,194,304 bytes,
                        // which the polling loop uses to decide when to unload assets.
                        texsMemory += textures[j].width * textures[j].height * 4;
                    }
                    skeletons[i].anims_name = spineObjects[i].animationNames;
                    skeletons[i].AllInOne = spineObjects[i].AllInOne;
                    animGroups = _animGroups;
                    skeletons[i].animBindings = animBindings;
                    doneCallbacks++;
                });

                // dataPath holds the atlas description text, stored as AtlasMap and later passed
                // to SpineAtlasAsset.CreateRuntimeInstance.
                Storage.GetString(spineObjects[i].dataPath, (strData, err) =>
                {
                    if (string.IsNullOrEmpty(strData))
                    {
                        loadError = true;
                        return;
                    }
                    skeletons[i].AtlasMap = strData;
                    doneCallbacks++;
                });

                // Starts at zero and stays there unless AddColliderAttribute finds a "canvas"
                // bounding box for this skeleton.
                skeletons[i].canvasCentre = Vector2.zero;
                Storage.GetString(spineObjects[i].jsonPath, (strJSON, err) =>
                {
                    if (string.IsNullOrEmpty(strJSON))
                    {
                        loadError = true;
                        return;
                    }
                    skeletons[i].jsonSpine = strJSON;

                    // The result reduces to ScreenHeight / referenceHeight, because the background
                    // height cancels out: with background (1024,1024), referenceHeight 2048 and
                    // ScreenHeight 768, the result is (1024/2048)*(768/1024) = 0.375.
                    if (spineObjects[i].referenceHeight > 0)
                    {
                        // With no background size supplied, a 1024x1024 background is assumed. The
                        // change to the captured parameter stays for later callbacks in the same
                        // load.
                        if (SizeBgIfUseReferenceHeight == default(Vector2))
                        { 
                            SizeBgIfUseReferenceHeight = Vector2.one * 1024;
                        }
                        skeletons[i].scale = GetScaleForSkeleton(SizeBgIfUseReferenceHeight, spineObjects[i].referenceHeight);
                    }
                    else
                    {
                        skeletons[i].scale = 1.0f;
                    }
                    doneCallbacks++;
                });
            }
            int oldTexsMemory = 0;
            // Waits one frame per pass until every expected callback has reported.
            while (doneCallbacks < maxCallbacks)
            {
                elapsedTime += Time.deltaTime;
                // Aborts on the first load error or once 120 seconds of accumulated Time.deltaTime
                // have passed; the callback then gets null.
                if (loadError || (elapsedTime >= 120))
                {
                    callback(null);
                    yield break;
                }
                yield return null;

                // Cleans up each time more than 12,000,000 bytes of texture have arrived since the
                // last cleanup. For example, one 2048x2048 texture (16,777,216 bytes) triggers it,
                // while two 1024x1024 textures (8,388,608 bytes) do not.
                if (texsMemory > 12 * 1000 * 1000 + oldTexsMemory)
                {
                    oldTexsMemory = texsMemory;
                    Resources.UnloadUnusedAssets();
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();
                }
            }
            if (skeletons == null)
            {
                Debug.LogWarning("skeletons == null,    quit");
                callback(null);
                yield break;
            }

            // Sized here, then replaced by the array that LoadAnimatedSkeletons delivers.
            skAnimCtrls = new SkeletAnimControl[skeletons.Length];
            try
            {
                // The stored array is the one the crystal helpers use later; the caller's callback
                // receives the same array.
                LoadAnimatedSkeletons(skeletons, (skACtrls) =>
                {
                    skAnimCtrls = skACtrls;
                    callback(skACtrls);
                }, spineObjects);
            }
            catch (Exception e)
            {
                Debug.LogError("Not LoadAnimatedSkeletons: " + e.Message);
                callback(null);
            }

        }
        #endregion

        /// <summary>
        /// Loaded skeletonsDatas to AbstractAssets and create GameObj
        /// </summary>
        private void LoadAnimatedSkeletons(SkeletonData[] skeletonsDatas, Action<SkeletAnimControl[]> callback, prSpine[] spineObjects = null)
        {
            StartCoroutine(LoadAnimatedSkeletonsIe(skeletonsDatas, callback, spineObjects));
        }


        /// <summary>
        /// For each skeleton in turn, builds the assets and GameObject, then loads event audio,
        /// waiting up to 10 seconds per skeleton. After all skeletons it waits for
        /// AddColliderAttribute before calling back.
        /// </summary>
        IEnumerator LoadAnimatedSkeletonsIe(SkeletonData[] skeletonsDatas, Action<SkeletAnimControl[]> callback, prSpine[] spineObjects)
        {
            // These arrays are created again on every call, so they only describe the latest batch
            // loaded on this component.
            skeletonDataAssets = new SkeletonDataAsset[skeletonsDatas.Length];
            atlasAssets = new SpineAtlasAsset[skeletonsDatas.Length];
            skAnimCtrls = new SkeletAnimControl[skeletonsDatas.Length];

            for (int skeletonIdx = 0; skeletonIdx < skeletonsDatas.Length; skeletonIdx++)
            {
                loadStart = Time.realtimeSinceStartup;

                skeletonDataAssets[skeletonIdx] = ScriptableObject.CreateInstance<SkeletonDataAsset>();
                // The materials array is created with empty slots, one per texture;
                // LoadAnimatedSkeleton fills them in before the atlas is first read.
                atlasAssets[skeletonIdx] = SpineAtlasAsset.CreateRuntimeInstance(skeletonsDatas[skeletonIdx].AtlasMap, new Material[skeletonsDatas[skeletonIdx].atlasTextures.Length]);

                // A null control stops the whole batch with callback(null); skeletons already
                // built in earlier iterations are not handed back.
                var animCtrl = skAnimCtrls[skeletonIdx] = LoadAnimatedSkeleton(skeletonsDatas[skeletonIdx], atlasAssets[skeletonIdx], skeletonDataAssets[skeletonIdx]);
                if (animCtrl == null)
                {
                    callback(null);
                    yield break;
                }

                //audio
                string[] audioPathsFromEvents = GetAudioPathsFromEvents(skeletonIdx);
                // Keyed by the audio path exactly as written in the event, with the loaded audio
                // source's Id as the value.
                animCtrl.audios = new System.Collections.Hashtable();

                if (audioPathsFromEvents != null && audioPathsFromEvents.Length > 0)
                {
                    float elapsedTime = 0;
                    int audiosLoaded = 0;
                    int audiosCount = audioPathsFromEvents.Length;
                    foreach (var file_name in audioPathsFromEvents)
                    {
                        if (string.IsNullOrEmpty(file_name)) continue;

                        var file_name_without = Path.GetFileNameWithoutExtension(file_name);
                        // Only the base name of the event path is kept. For example, event path
                        // "sfx/door.wav", audiosPath "lesson/audio/" and extension "ogg" give
                        // "lesson/audio/door.ogg".
                        var audioPath = CyvibexController._LessonScene.lesson.audiosPath + file_name_without + "." + CommonUtils.GetAudioFormatExtension();

                        // A missing local file is logged and counted as loaded, so the wait loop
                        // below can still reach audiosCount.
                        if (!Settings.LoadAllFromWeb && !Storage.FileExists(audioPath))
                        {
                            Dbg.LogDevWarning(
                            "Spine '" + animCtrl.name + "' audio '" + file_name_without + "' exist in events but not exist by path:" + audioPath,
                            "Spine audio not exist!", animCtrl.name);
                            audiosLoaded++;
                            continue;
                        }
                        Storage.GetAudioSource(audioPath, (audioSource) =>
                        {
                            if (audioSource != null)
                            {
                                // Hashtable.Add throws on a duplicate key, so two events naming
                                // the same audio file would both try to add the same entry.
                                animCtrl.audios.Add(file_name, audioSource.Id);
                            }
                            else
                            {
                                Dbg.LogDevWarning(
                                    "Spine '" + animCtrl.name + "' audio source not created:" + audioPath,
                                    "Spine audio source not created!", animCtrl.name);
                            }
                            audiosLoaded++;
                        });
                    }
                    // Waits until every callback has counted in, or until 10 seconds of
                    // accumulated deltaTime; after a timeout the later sources may still arrive
                    // into the same Hashtable.
                    while (audiosLoaded < audiosCount)
                    {
                        elapsedTime += Time.deltaTime;
                        if (elapsedTime >= 10.0f)
                            break;
                        yield return null;
                    }
                }
            }
            // AddColliderAttribute yields over many frames; waiting for it ensures canvasCentre
            // and InitAnimations are done before the skeleton data is attached and the callback
            // runs.
            yield return StartCoroutine(AddColliderAttribute(skAnimCtrls, skeletonsDatas, spineObjects != null ? spineObjects :null));

            for (int i = 0; i < skAnimCtrls.Length; i++)
            {
                // Attaches each skeleton's data, including the canvas size, centre and scale that
                // AddColliderAttribute computed.
                skAnimCtrls[i].skeleton = skeletonsDatas[i];
            }
            callback(skAnimCtrls);

            // The temporary strings and texture byte data used for building are no longer needed,
            // so a collection is forced after the callback.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Must run after LoadAnimatedSkeleton has given the asset its JSON and atlas.
        /// GetSkeletonData(true) builds or returns the parsed data without logging errors, and only
        /// events with a non-empty AudioPath are returned.
        /// </summary>
        private string[] GetAudioPathsFromEvents(int skeletonIdx)
        {
            List<string> eventsAudio_out = new List<string>();
            var evs = skeletonDataAssets[skeletonIdx].GetSkeletonData(true).Events;
            for (int i = 0; i < evs.Count; i++)
            {
                if (!string.IsNullOrEmpty(evs.Items[i].AudioPath))
                {
                    eventsAudio_out.Add(evs.Items[i].AudioPath);
                }
            }
            return eventsAudio_out.ToArray();
        }

        /// <summary>
        /// Load animated skeleton by prepared and store it.
        /// </summary>
        /// <param name="skeletonsDatas"></param>
        /// <param name="atlasAssets"></param>
        /// <param name="skeletonDataAssets"></param>
        /// <returns></returns>
        private SkeletAnimControl LoadAnimatedSkeleton(SkeletonData skeletonsDatas, SpineAtlasAsset atlasAssets, SkeletonDataAsset skeletonDataAssets)
        {

            // Builds one material per atlas texture, in texture order, into the atlas asset's
            // material slots.
            for (int i = 0; i < skeletonsDatas.atlasTextures.Length; i++)
            {
                // The runtime atlas pairs its pages with materials by texture name, so each
                // texture is renamed to its file name without extension.
                skeletonsDatas.atlasTextures[i].name = skeletonsDatas.names[i];
                Material mat = null;
 
                string rShader = "Spine/Skeleton";
                // Shader.Find can return null when the shader is missing from the build; creating
                // a Material from it then throws and the catch below takes over.
                Shader sdr = Shader.Find(rShader);
                try
                {
                    mat = new Material(sdr);
                }
                catch
                {
                    Debug.LogWarning("Not create new Material(Shader.Find('"+ rShader+ "')) do temp fix create form skeletonMat");
                    // Copies the material loaded in Awake; without it the skeleton cannot be
                    // drawn, so null is returned and the batch is abandoned.
                    if (skeletonMat != null)
                    {
                        mat = new Material(skeletonMat);
                    }
                    else
                    {
                        Debug.LogError("skeletonMat is NULL, exit");
                        return null;
                    }
                }
                
                mat.mainTexture = skeletonsDatas.atlasTextures[i];

                atlasAssets.materials[i] = mat;
            }

            // Gives the data asset the raw JSON, an empty animation mix table (empty from, to and
            // duration arrays) and this single atlas.
            skeletonDataAssets.rawJsonData = skeletonsDatas.jsonSpine;
            skeletonDataAssets.fromAnimation = new string[0];
            skeletonDataAssets.toAnimation = new string[0];
            skeletonDataAssets.duration = new float[0];
            skeletonDataAssets.atlasAssets = new AtlasAssetBase[] { atlasAssets };
            // Spine applies this scale to all skeleton coordinates when it parses the JSON, which
            // is why it must be set before Initialize.
            skeletonDataAssets.scale = skeletonsDatas.scale;

            // The object is named after the first atlas texture, created with the mesh components
            // that SkeletonAnimation renders through, and parented under this loader.
            GameObject goSpine = new GameObject(skeletonsDatas.names[0], typeof(MeshFilter), typeof(MeshRenderer), typeof(SkeletonAnimation));
            goSpine.transform.parent = transform;
            goSpine.transform.localPosition = new Vector3(0, 0, 100);
            SkeletonAnimation skeleton = goSpine.GetComponent<SkeletonAnimation>();
            skeleton.skeletonDataAsset = skeletonDataAssets;

            sLog += skeleton.skeletonDataAsset.sLog;

            sLog += "CreateInstance time: " + (Time.realtimeSinceStartup - loadStart).ToString("f6") + "\n";

            try
            {
                // Initialize(true) rebuilds the skeleton from the data asset; this is where bad
                // JSON or atlas data surfaces as an exception.
                skeleton.Initialize(true);
            }
            catch(Exception e)
            {
                Debug.LogError("Not Initialize SkeletonAnimation: " + goSpine.name + "\n" +
                    e.Message + "\n" + e.StackTrace, this);
                // Returning null makes LoadAnimatedSkeletonsIe stop the batch with callback(null).
                Destroy(goSpine.GetComponent<SkeletonAnimation>());
                return null;
            }
            //Костыль, чтобы bound box'ы, к которым привязываются тач-боксы, всегда существовали.
            //То есть, у них Slot.data.boundingBoxAttachmentLoaded == true, что не меняется после первого апдейта.
            //Скриптом собираем пути всех слотов, к которым привязан нужный бокс.
            //Сделано таким образом чтобы простимулировать односторонний расчёт. Если поставить чтение анимации
            //после некоторых боксов, то указанный на стр.17152 в SkeletonData Slot.data.boundingBoxAttachmentLoaded == false
            //И PolygonCollider2D у них не создаётся.
            string boundBoxesNameSlot = string.Empty;
            try
            {
                boundBoxesNameSlot = GetNameSlotsWithBoundBox(goSpine);
            }
            catch (Exception e)
            {
                Debug.LogWarning("Not GetNameSlotsWithBoundBox: \n" + e.Message + "\n" + e.StackTrace, this);
            }

            if (boundBoxesNameSlot != string.Empty)
            {
                // The slot list is ';'-separated with a trailing ';', and RemoveEmptyEntries drops
                // the empty entry after it.
                string[] arrBoundBoxesNames = boundBoxesNameSlot.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < arrBoundBoxesNames.Length; i++)
                {
                    // Each follower object is named after its slot. transform.Find in
                    // CreateSkeletonObjLocal and SetShowCrystal locates boxes by these names, and
                    // AddColliderAttribute chooses what to add from them.
                    var go = new GameObject(arrBoundBoxesNames[i]);
                    go.transform.SetParent(goSpine.transform, worldPositionStays: false);
                    var bbf = go.AddComponent<BoundingBoxFollower>();
                    bbf.skeletonRenderer = goSpine.transform.GetComponent<SkeletonRenderer>();
                    bbf.Initialize(false);
                    bbf.slotName = arrBoundBoxesNames[i];
                }
            }

            // The control is added only after the skeleton and its bounding-box followers exist.
            return goSpine.AddComponent<SkeletAnimControl>();
        }

        /// <summary>
        /// Runs after all skeletons are built and works through them in order. For each, it waits
        /// up to 500 frames for every follower to resolve its slot, pins a BoneFollower to each
        /// box, and adds crystals, text, canvas measurements or point buttons according to the slot
        /// name. Finally it fits the scale and initialises animations.
        /// </summary>
        private IEnumerator AddColliderAttribute(SkeletAnimControl[] skAnimCtrl, SkeletonData[] skeletonsDatas, prSpine[] spineObjects)
        {
            // find spine skeleton BoundingBoxAttachments
            int attachNum = 0;
            for (int i = 0; i < skAnimCtrl.Length; i++)
            {
                // When a key is given, the skeleton GameObject is renamed to it, replacing the
                // texture-based name.
                if (spineObjects != null && spineObjects.Length > i && !string.IsNullOrEmpty(spineObjects[i].key))
                {
                    skAnimCtrl[i].gameObject.name = spineObjects[i].key;
                }

                var followers = skAnimCtrl[i].gameObject.GetComponentsInChildren<BoundingBoxFollower>();
                if (followers == null) yield break;
                if (followers.Length > 0)
                {
                    int trNeedTimes = 0;
                    bool isAllSlots = false;
                    // Followers resolve their Slot during later updates, so this polls once per
                    // frame, for up to 500 frames, until all of them have one.
                    while (!isAllSlots && trNeedTimes++ < 500)
                    {
                        isAllSlots = true;
                        foreach (var flr in followers)
                        {
                            if (flr.Slot == null)
                            {
                                isAllSlots = false;
                                break;
                            }
                        }
                        if (isAllSlots) break;
                        yield return null;
                    }

                    SkeletonRenderer skeletonRenderer = skAnimCtrl[i].gameObject.GetComponent<SkeletonRenderer>();
                    Vector2 rootPos = Vector2.zero;
                    attachNum = 0;

                    if (skeletonRenderer != null)
                    {
                        // The root bone's setup position is added to polygon centres below, so
                        // canvasCentre and button positions include the root's offset.
                        var bones = skeletonRenderer.skeleton.FindBone("root");
                        if (bones != null)
                            rootPos = new Vector2(bones.Data.x, bones.Data.y);

                        foreach (Spine.Unity.BoundingBoxFollower boundingBoxFollower in followers)
                        {
                            // Only boxes whose slot exists in this skeleton get a BoneFollower and
                            // a z offset. The name-based decoration below runs for every follower.
                            if (skeletonRenderer.skeleton.FindSlot(boundingBoxFollower.slotName) != null)
                            {
                                attachNum++;

                                var boneFollower = boundingBoxFollower.gameObject.AddComponent<BoneFollower>();
                                boneFollower.boneName = boundingBoxFollower.Slot.Data.BoneData.Name; //Имя 
                                //Need calc all parents scale to current bone
                                var pbd = boundingBoxFollower.Slot.data.BoneData.Parent;
                                float parentsScaleX = 1;
                                if (pbd != null)
                                {
                                    do
                                    {
                                        parentsScaleX *= pbd.ScaleX;
                                    }
                                    while ((pbd = pbd.Parent) != null);
                                }
                                float boneScaleCoeff = boundingBoxFollower.Slot.Data.BoneData.scaleX * parentsScaleX;

                                boneFollower.boneScaleCoeff = boneScaleCoeff;
                                boneFollower.skeletonRenderer = skeletonRenderer;
                                boneFollower.followZPosition = false;
                                boneFollower.followLocalScale = true;
                                var locPos = boundingBoxFollower.transform.localPosition;
                                // attachNum counts matched boxes within this skeleton, so boxes
                                // are stacked 0.01 apart in local z in follower order.
                                locPos.z = zSpacing * -attachNum;
                                boundingBoxFollower.transform.localPosition = locPos;
                            }
                            // The branches are checked in order, so a slot name containing "almaz"
                            // is never treated as folder, text box, canvas or story image.
                            if (boundingBoxFollower.slotName.IndexOf("almaz") > -1)
                            {
                                trNeedTimes = 0;
                                // Also stops after 500 frames, in which case the crystal is
                                // created whether or not the collider is ready.
                                PolygonCollider2D bbColl = boundingBoxFollower.GetComponent<PolygonCollider2D>();
                                // This waits for the collider to exist and get a nonzero width,
                                // up to 500 frames.
                                while ((bbColl == null || bbColl.bounds.size.x == 0) && trNeedTimes < 500)
                                {
                                    ++trNeedTimes;
                                    yield return null;
                                    bbColl = boundingBoxFollower.GetComponent<PolygonCollider2D>();
                                }

                                var alm_obj = TaskUtils.CreateCrystalObj(boundingBoxFollower.transform, visibility: true);
                                alm_obj.gameObject.name = "spine_almaz";
                                alm_obj.isVisible = false;
                                // The BoxCollider is added so the crystal gets a rectangle to
                                // hit-test against.
                                alm_obj.gameObject.AddComponent<BoxCollider>(); //Need for Create rect

                                var pbd = boundingBoxFollower.Slot.data.BoneData.Parent;
                                float parentsScaleX = 1;
                                if (pbd != null)
                                {
                                    do
                                    {
                                        parentsScaleX *= pbd.ScaleX;
                                    }
                                    while ((pbd = pbd.Parent) != null);
                                }
                                // Cancels the ancestors' x scale so the crystal keeps its size;
                                // with parents multiplying to 0.5, the sprite scale becomes 2.
                                alm_obj.GetComponent<tk2dSlicedSprite>().scale = new Vector3(1.0f / parentsScaleX, 1.0f / parentsScaleX, 1f);
                            }
                            else if (boundingBoxFollower.slotName.IndexOf("folder") > -1 || boundingBoxFollower.slotName.IndexOf("text_box") > -1)
                            {
                                // Besides the collider existing with non-zero width, this also
                                // waits for at least two polygon points before placing text over
                                // the box.
                                trNeedTimes = 0;
                                PolygonCollider2D bbColl = boundingBoxFollower.GetComponent<PolygonCollider2D>();
                                while ((bbColl == null || bbColl.bounds.size.x == 0 || bbColl.points.Length < 2) && trNeedTimes < 500)
                                {
                                    ++trNeedTimes;
                                    yield return null;
                                    bbColl = boundingBoxFollower.GetComponent<PolygonCollider2D>();
                                }

                                if (bbColl != null)
                                {
                                    var ui_text = UTextCreate.CreateUiTextGO(boundingBoxFollower.gameObject, name: "oTextF", visible: true);
                                    // The text is centred on the collider bounds in x, with y at
                                    // the follower's origin and z -0.1.
                                    ui_text.transf.localPosition = new Vector3(bbColl.bounds.center.x, 0, -0.1f);
                                    ui_text.TextContainerSize = bbColl.bounds.size;
                                    ui_text.color = new Color(0.1f, 0.1f, 0.1f, 0.9f);
                                }
                            }
                            else if (boundingBoxFollower.slotName.IndexOf("canvas") > -1)
                            {
                                // Two waits follow: first for the collider to have at least two
                                // points, then while its first two points are still both zero.
                                // Both share the 500-frame trNeedTimes limit.
                                trNeedTimes = 0;
                                PolygonCollider2D bbColl = boundingBoxFollower.GetComponent<PolygonCollider2D>();
                                while ((bbColl == null || bbColl.points.Length < 2) && trNeedTimes++ < 500)
                                {
                                    yield return null;
                                    bbColl = boundingBoxFollower.GetComponent<PolygonCollider2D>();
                                }
                                trNeedTimes = 0;

                                while (bbColl != null && bbColl.points.Length >= 2 && bbColl.points[0] == default(Vector2) && bbColl.points[1] == default(Vector2) && trNeedTimes++ < 500)
                                {
                                    yield return null;
                                    while ((bbColl == null || bbColl.points.Length < 2) && trNeedTimes++ < 500)
                                    {
                                        yield return null;
                                        bbColl = boundingBoxFollower.GetComponent<PolygonCollider2D>();
                                    }
                                }

                                // canvasSize is the polygon's extent. canvasCentre adds the root
                                // bone offset to the polygon centre, and originCentre keeps the
                                // centre without it.
                                if (bbColl != null && bbColl.points != null && bbColl.points.Length > 0)
                                {
                                    var points = bbColl.points;

                                    Vector2 size = points.GetMaxSizeFromVertices();
                                    Vector2 center = points.GetCenterOfPolygon();
                                    
                                    skeletonsDatas[i].canvasCentre = new Vector2(center.x + rootPos.x, center.y + rootPos.y);
                                    skeletonsDatas[i].canvasSize = size;
                                    skeletonsDatas[i].originCentre = center;
                                }
                            }
                            else
                            {
                                // Checked against taskStoryImages first; a slot named with the
                                // "*_" prefix counts as a story image even when it is not listed.
                                bool IsStImg = false;
                                if (taskStoryImages != null)
                                {
                                    foreach (var stImg in taskStoryImages)
                                    {
                                        if (stImg.bboxName == boundingBoxFollower.slotName)
                                        {
                                            IsStImg = true;
                                            break;
                                        }
                                    }
                                }
                                if (!IsStImg)
                                {
                                    IsStImg = boundingBoxFollower.slotName.StartsWith("*_");
                                }

                                if (IsStImg)
                                {
                                    trNeedTimes = 0;
                                    PolygonCollider2D bbColl = boundingBoxFollower.GetComponent<PolygonCollider2D>();
                                    while ((bbColl == null || bbColl.bounds.size.x == 0) && trNeedTimes < 500)
                                    {
                                        ++trNeedTimes;
                                        yield return null;
                                        bbColl = boundingBoxFollower.GetComponent<PolygonCollider2D>();
                                    }

                                    // Waits one more frame after the collider has width before
                                    // reading its points.
                                    yield return null;
                                    if (bbColl != null && bbColl.points != null && bbColl.points.Length > 0)
                                    {
                                        var points = bbColl.points;
                                        Vector2 center = points.GetCenterOfPolygon();
                                        Vector2 crystalPosition = new Vector2(center.x + rootPos.x, center.y + rootPos.y);

                                        var pbd = boundingBoxFollower.Slot.data.BoneData.Parent;
                                        float parentsScaleX = 1;
                                        if (pbd != null)
                                        {
                                            do
                                            {
                                                parentsScaleX *= pbd.ScaleX;
                                            }
                                            while ((pbd = pbd.Parent) != null);
                                        }
                                        // The button size is divided by the ancestors' x scale so
                                        // it keeps its on-screen size; for example, with padding
                                        // 10 and parents at 0.5, each side is 35 / 0.5 = 70.
                                        var vv = Vector2.one * ((CyvibexController.padding * 3.5f) / parentsScaleX);
                                        var btn = SunSprite.CreateSpriteFromTexture(
                                               "point_btn", boundingBoxFollower.transform, vv,
                                               Resources.Load<Texture2D>("Textures/point_btnA"),
                                               anchor: TaskUtils.Anchor.MiddleCenter);
                                        btn.Color = Color.cyan;

                                        // The material fades to 0.65 alpha over 0.3 s and back,
                                        // forever. A random start delay of up to 0.3 s keeps
                                        // buttons that appear together from pulsing in step.
                                        btn.SprRenderer.material.DOFade(0.65f, 0.3f).SetEase(Ease.InOutQuad).SetLoops(-1, LoopType.Yoyo).SetDelay(UnityEngine.Random.Range(0.0f, 0.3f));
                                        var cryst = btn.gameObject.AddComponent<CrystalScrt>();
                                        cryst.isClickAnim = true;
                                        cryst.isVisible = false;
                                        cryst.blinking_delay = 1;
                                        cryst.blinking_time = 7f;
                                        cryst.isBlinkingStep = true;
                                        // Places the button at the polygon centre plus the root
                                        // offset, slightly in front of the box (z -0.1).
                                        cryst.transform.localPosition = new Vector3(crystalPosition.x, crystalPosition.y, -0.1f);
                                    }

                                }
                            }

                        } //foreach (Spine.Unity.BoundingBoxFollower boundingBoxFollower in followers)


                        // Fits the skeleton into imageSize only when the caller gave no
                        // referenceHeight and a canvas box was measured.
                        if (spineObjects != null && spineObjects[i].referenceHeight <= 0 && skeletonsDatas[i].canvasSize.x != 0 && skeletonsDatas[i].canvasSize.y != 0)
                        {
                            float scaleY = spineObjects[i].imageSize.y / skeletonsDatas[i].canvasSize.y;
                            float scaleX = spineObjects[i].imageSize.x / skeletonsDatas[i].canvasSize.x;
                            // Uses the smaller ratio so the whole canvas fits; for example,
                            // imageSize (800,600) and canvas (1600,900) give scaleY 0.667 and
                            // scaleX 0.5, so the scale is 0.5.
                            float scale = scaleY < scaleX ? scaleY : scaleX;
                            // A zero imageSize dimension would give a scale of 0; 1 is used
                            // instead so the skeleton does not collapse.
                            if (scale == 0) scale = 1;
                            skeletonsDatas[i].scale = scale;
                            skeletonsDatas[i].canvasCentre *= scale;
                            // canvasCentre is scaled together with the transform so it matches the
                            // skeleton's displayed size.
                            skAnimCtrl[i].gameObject.transform.localScale = new Vector3(scale, scale, 1);
                        }
                    }
                }
            }

            // Runs only after every skeleton has been processed, so each control gets its final
            // canvasCentre before InitAnimations.
            for (int i = 0; i < skAnimCtrl.Length; i++)
            {
                skAnimCtrl[i].canvasCentre = skeletonsDatas[i].canvasCentre;
                skAnimCtrl[i].InitAnimations(transform, animGroups, skeletonsDatas[i].animBindings);
            }
        }

        /// <summary>
        /// Костыль, чтобы bound box'ы, к которым привязываются тач-боксы, всегда существовали.
        /// То есть, у них Slot.data.boundingBoxAttachmentLoaded == true, что не меняется после первого апдейта.
        /// Скриптом собираем пути всех слотов, к которым привязан нужный бокс.
        /// Сделано таким образом чтобы простимулировать односторонний расчёт. Если поставить чтение анимации
        /// после некоторых боксов, то указанный на стр.17152 в SkeletonData Slot.data.boundingBoxAttachmentLoaded == false
        /// И PolygonCollider2D у них не создаётся.
        /// </summary>
        /// <param name="goSkeleton"></param>
        /// <returns></returns>
        private string GetNameSlotsWithBoundBox(GameObject goSkeleton)
        {
            // Walks every slot index across every skin and adds the slot's name, followed by ';',
            // for each attachment name that resolves to a BoundingBoxAttachment.
            string nameSlots = "";
            Spine.Skeleton sk = goSkeleton.GetComponent<Spine.Unity.SkeletonRenderer>().skeleton;
            int numSlots = sk.Slots.Count;
            for (int i = 0; i < numSlots; i++)
            {
                foreach (Spine.Skin skin in sk.Data.Skins)
                {
                    List<string> nameSlotss = new List<string>();
                    skin.FindNamesForSlot(i, nameSlotss);
                    foreach (var item in nameSlotss)
                    {
                        if (skin.GetAttachment(i, item) is Spine.BoundingBoxAttachment)
                        {
                            // A slot with several bounding-box attachments, or one in several
                            // skins, appears once per match, and LoadAnimatedSkeleton creates a
                            // follower for each occurrence.
                            nameSlots += sk.Slots.Items[i].data.Name + ";";
                        }
                    }
                }
            }
            return nameSlots;
        }

        /// <summary>
        /// Not Work
        /// </summary>
        /// <param name="skeletons"></param>
        /// <param name="webSpine"></param>
        /// <returns></returns>
        private IEnumerator FetchFromWeb(SkeletonData[] skeletons, cWebSpine[] webSpine)
        {
            for (int i = 0; i < webSpine.Length; i++)
            {
                WWW jsonGet = new WWW(webSpine[i].jsonUrl);
                WWW atlasGet = new WWW(webSpine[i].atlasUrl);
                yield return jsonGet;
                yield return atlasGet;

                atlasAssets[i].rawAtlasData = atlasGet.text;
                atlasAssets[i].materials = new Material[webSpine[i].textureUrls.Length];
                for (int j = 0; j < webSpine[i].textureUrls.Length; j++)
                {
                    WWW textureGet = new WWW(webSpine[i].textureUrls[j]);
                    yield return textureGet;
                    skeletons[i].atlasTextures[j] = textureGet.textureNonReadable;
                    skeletons[i].atlasTextures[j].name = System.IO.Path.GetFileNameWithoutExtension(textureGet.url);
                    Material mat = new Material(Shader.Find("Spine/Skeleton"));
                    mat.mainTexture = skeletons[i].atlasTextures[j];
                    atlasAssets[i].materials[j] = mat;
                }

                skeletonDataAssets[i].rawJsonData = jsonGet.text;
                skeletonDataAssets[i].fromAnimation = new string[0];
                skeletonDataAssets[i].toAnimation = new string[0];
                skeletonDataAssets[i].duration = new float[0];
                skeletonDataAssets[i].atlasAssets = new AtlasAssetBase[] { atlasAssets[i] };
                skeletonDataAssets[i].scale = 0.01f;
                skeletons[i].names[0] = System.IO.Path.GetFileNameWithoutExtension(webSpine[i].jsonUrl);
            }
        }

        struct cWebSpine
        {
            public string jsonUrl;
            public string atlasUrl;
            public string[] textureUrls;
        }

        //PREPARED

        #region Prepared
        private float GetScaleForSkeleton(Vector2 SizeLoadedSpineBackGrdTexture, float OriginalSpineBackGrdHeight)
        {
            // For example, a background height of 1024 against an original height of 2048 gives
            // 0.5, and ScreenHeight 768 against 1024 gives 0.75, so the result is 0.375.
            float skeletonScale = SizeLoadedSpineBackGrdTexture.y / OriginalSpineBackGrdHeight;
            float bgScale = CyvibexController.ScreenHeight / SizeLoadedSpineBackGrdTexture.y;
            return skeletonScale * bgScale;
        }


        /// <summary>
        /// Create Skeleton from Local
        /// </summary>
        /// <param name="path"></param>
        /// <param name="parentObj"></param>
        /// <returns></returns>
        public static void CreateSkeletonObjFromLocal(string path, GameObject parentObj, Vector2 size, float posY = 0f, string textField = "", Action<Bounds> canvasBounds = null)
        {
            // Size variant: the scale argument is 1, and the non-default size makes
            // CreateSkeletonObjLocal fit the canvas box to size after loading.
            CreateSkeletonObjLocal(path, parentObj, 1, size, posY, textField, canvasBounds);
        }

        /// <summary>
        /// Create Skeleton from Local, Scale
        /// </summary>
        /// <param name="path"></param>
        /// <param name="parentObj"></param>
        /// <param name="scale"></param>
        /// <returns></returns>
        public static void CreateSkeletonObjFromLocal(string path, GameObject parentObj, float scale, float posY = 0f, string textField = "", Action<Bounds> canvasBounds = null)
        {
            // Scale variant: with no size, a positive scale is used as the skeleton's load scale.
            CreateSkeletonObjLocal(path, parentObj, scale, default(Vector2), posY, textField, canvasBounds);
        }

        /// <summary>
        /// Loads one skeleton from Resources, builds it through LoadPreparedSkeletons and then, in
        /// the callback, positions it, starts its current animation, fills an optional text box and
        /// reports the canvas bounds.
        /// </summary>
        private static void CreateSkeletonObjLocal(string _path, GameObject parentObj, float scale, Vector2 size, float posY = 0f, string textField = "", Action<Bounds> canvasBounds = null)
        {
            SkeletonData skeletonData = default(SkeletonData);
            // _path must contain at least one '/'. For example, "Spines/hero/body" gives names
            // ["body"] and name "hero".
            int length = _path.LastIndexOf('/');
            int nameInd = _path.LastIndexOf('/', length - 1);
            skeletonData.names = new string[] { _path.Substring(length + 1) };
            skeletonData.name = _path.Substring(nameInd + 1, length - nameInd - 1);

            // The asset at _path itself holds the image bytes; Storage.GetTextureFromByte turns
            // them into the single atlas texture.
            TextAsset spineAtlasData = Resources.Load<TextAsset>(_path);
            if (spineAtlasData == null)
            {
                Debug.LogWarning("No spine file!");
                return;
            }
            var spineTexure = Storage.GetTextureFromByte(spineAtlasData.bytes, _path);

            skeletonData.atlasTextures = new Texture2D[] { spineTexure };

            // The atlas text and skeleton JSON live next to it under the "_atlas" and "_json"
            // suffixes of the same path.
            TextAsset spineDataAtlas = Resources.Load(_path + "_atlas") as TextAsset;
            skeletonData.AtlasMap = spineDataAtlas.text;
            TextAsset spineJson = Resources.Load(_path + "_json") as TextAsset;
            skeletonData.jsonSpine = spineJson.text;
            skeletonData.anims_name = new string[] { "animation" };
            // scale is used only when it is positive and no size was given, otherwise 1; for
            // example, scale 0.5 with size (400,300) still gives 1, because fitting to size
            // happens later.
            skeletonData.scale = skeletonData.scale = scale > 0 && size == default(Vector2) ? scale : 1;
            try
            {
                LoadPreparedSkeletons(parentObj, skeletonsDatas: new SkeletonData[] { skeletonData }, (oSp) =>
                {
                    oSp[0].transform.SetParent(parentObj.transform);
                    // Keeps the built x position, sets y to posY and z to -1 in the parent's
                    // space.
                    oSp[0].transform.localPosition = new Vector3(oSp[0].transform.localPosition.x, posY, -1f);

                    // Loops whatever animation the SkeletonAnimation already has set, on track 0.
                    var anim_name = oSp[0].GetComponent<SkeletonAnimation>().AnimationName; //  "animation" или "idle"
                    oSp[0].PlayAnim(0, anim_name, true);


                    // Finds the follower object named after the "text_field" bounding-box slot;
                    // text is added only when both that box and textField exist.
                    var textB = oSp[0].transform.Find("text_field");
                    if (textB != null && !string.IsNullOrEmpty(textField))
                    {
                        var boxCol = textB.GetComponent<PolygonCollider2D>();
                        if (boxCol != null)
                        {
                            var tmp = UTextCreate.CreateUiTextGO(textB.gameObject, "EncourageText");
                            Vector2 center = boxCol.points.GetCenterOfPolygon();
                            tmp.rectTransform.localPosition = new Vector3(boxCol.bounds.center.x, center.y, -1f);
                            tmp.TextContainerSize = new Vector2(boxCol.bounds.size.x, boxCol.bounds.size.y);
                            tmp.color = Color.white;
                            tmp.FontSize(30, 8);
                            tmp.text = textField;
                        }
                    }

                    // A "canvas" child exists only when the skeleton has a bounding box on a slot
                    // of that name.
                    var obj_scale = oSp[0].transform.Find("canvas");
                    if (obj_scale != null)
                    {
                        var bbBoxCol = obj_scale.GetComponent<PolygonCollider2D>();
                        if (bbBoxCol != null)
                        {
                            float scaleTemp = 1;
                            // Fitting applies only when a size was given, using the smaller ratio
                            // as in AddColliderAttribute; for example, size (400,300) against
                            // canvas (800,400) gives 0.5.
                            if (size != default(Vector2))
                            {
                                var skAS = oSp[0].skeleton;
                                if (skAS.canvasSize.x != 0 && skAS.canvasSize.y != 0)
                                {
                                    float scaleY = size.y / skAS.canvasSize.y;
                                    float scaleX = size.x / skAS.canvasSize.x;
                                    scaleTemp = scaleY < scaleX ? scaleY : scaleX;
                                    skAS.scale = scaleTemp;
                                    skAS.canvasCentre *= scaleTemp;
                                    oSp[0].transform.localScale = new Vector3(scaleTemp, scaleTemp, 1);
                                }
                                else
                                {
                                    // When the canvas was not measured (zero size), a fixed scale
                                    // of 0.1 is applied.
                                    skAS.scale = scaleTemp = 0.1f;
                                    oSp[0].transform.localScale = new Vector3(scaleTemp, scaleTemp, 1);
                                }
                            }
                            // The bounds use the collider's x centre and size but take y from
                            // originCentre.
                            Bounds bounds = new Bounds(new Vector3(bbBoxCol.bounds.center.x, oSp[0].skeleton.originCentre.y, -1), bbBoxCol.bounds.size);
                            if (canvasBounds != null)
                            {
                                canvasBounds(bounds);
                            }
                        }
                    }
                    else
                    {
                        if (canvasBounds != null)
                        {
                            // Without a canvas box the caller still gets a callback, with an empty
                            // Bounds.
                            canvasBounds(new Bounds());
                        }
                    }
                });
            }
            catch (Exception e)
            {
                Debug.LogError("Not load spine: " + e.Message);
            }
        }



        /// <summary>
        /// Load Prepared skeleton from resource
        /// </summary>
        /// <param name="parentObj"></param>
        /// <param name="skeletonsDatas"></param>
        /// <param name="callback"></param>
        /// <param name="spineObjects"></param>
        /// <returns></returns>
        private static SpineLoader LoadPreparedSkeletons(GameObject parentObj, SkeletonData[] skeletonsDatas, Action<SkeletAnimControl[]> callback, prSpine[] spineObjects = null)
        {
            // Like LoadSpineSkeletons but starts from already-filled skeleton data, so no Storage
            // loading or polling takes place. With spineObjects null, AddColliderAttribute neither
            // renames by key nor fits to imageSize.
            SpineLoader sl = parentObj.GetComponent<SpineLoader>();
            if (sl == null)
                sl = parentObj.AddComponent<SpineLoader>();

            // The controls come back through callback once LoadAnimatedSkeletonsIe has finished.
            sl.LoadAnimatedSkeletons(skeletonsDatas, callback, spineObjects);
            return sl;
        }

        public struct SpineLocal
        {
            public string jsonPath;
            public string atlasImagePath;
            public string atlasDataPath;
        }

        public void LoadSpineSkeletonsLocal(SpineLocal[] spineLocal, Action<SkeletAnimControl[]> callback)
        {
            // A null array is answered immediately with callback(null).
            if (spineLocal == null)
            {
                Debug.LogWarning("No spineLocal -> quit");
                callback(null);
                return;
            }

            SkeletonData[] skeletons = new SkeletonData[spineLocal.Length];
            for (int i = 0; i < skeletons.Length; i++)
            {
                skeletons[i].canvasCentre = Vector2.zero;
                // The GameObject name comes from the atlas image file name without extension; the
                // animation list is fixed to "animation".
                skeletons[i].names = new string[] { Path.GetFileNameWithoutExtension(spineLocal[i].atlasImagePath) };
                skeletons[i].anims_name = new string[] { "animation" };
                skeletons[i].AllInOne = false;
                skeletons[i].animBindings = null;
                string strDataAtlas = "";
                skeletons[i].AtlasMap = strDataAtlas;
                string strJSON = "";
                skeletons[i].jsonSpine = strJSON;
            }

            skAnimCtrls = new SkeletAnimControl[skeletons.Length];
            try
            {
                // Storing the result in skAnimCtrls lets SetShowCrystal and SetCrystalsBlink reach
                // these controls.
                LoadAnimatedSkeletons(skeletons, (skACs) =>
                {
                    skAnimCtrls = skACs;
                    callback(skAnimCtrls);
                });
            }
            catch (Exception e)
            {
                Debug.LogError("Not LoadAnimatedSkeletons: " + e.Message);
                callback(null);
            }
        }

        //SPINE KIT
        /// <summary>
        /// SetShowCrystal/disable btn for skeleton with spine, if nameCrystal == empty - use first
        /// </summary>
        /// <param name="idxSkeleton"></param>
        /// <param name="name_Crystals"></param>
        public CrystalScrt SetShowCrystal(int idxSkeleton, string name_Crystals = "", float blinking_delay = -1, float blinking_time = 1)
        {
            // Returns null when skAnimCtrls is empty or idxSkeleton is out of range, or when no
            // CrystalScrt is found.
            CrystalScrt crystalScrt = null;
            if (skAnimCtrls != null && skAnimCtrls.Length > 0 && idxSkeleton < skAnimCtrls.Length)
            {
                if (name_Crystals != null && name_Crystals != "")
                {
                    // Names are ';'-separated and matched against the skeleton's direct children,
                    // which are the follower objects named after slots. For "door;window" both are
                    // shown and the window's crystal is returned.
                    var arrCrystals = name_Crystals.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < arrCrystals.Length; i++)
                    {
                        var goCr = skAnimCtrls[idxSkeleton].transform.Find(arrCrystals[i]);
                        if (goCr != null)
                        {
                            crystalScrt = goCr.transform.GetComponentInChildren<CrystalScrt>();
                            if (crystalScrt != null)
                            {
                                crystalScrt.blinking_delay = blinking_delay;
                                crystalScrt.blinking_time = blinking_time;
                                crystalScrt.isVisible = true;
                                crystalScrt.isDone = false;
                                // Moves the crystal to its follower's origin, replacing any offset
                                // given when it was created.
                                var pos = crystalScrt.transform.localPosition;
                                pos.x = 0;
                                pos.y = 0;
                                crystalScrt.transform.localPosition = pos;
                            }
                        }
                        else
                        {
                            Debug.Log("!!!wrong nameCrystal : " + arrCrystals[i]);
                        }
                    }
                }
                else if (idxSkeleton >= 0)
                {
                    // With no names, only the first CrystalScrt found under the skeleton is shown;
                    // its blink settings are left as they are.
                    crystalScrt = skAnimCtrls[idxSkeleton].transform.GetComponentInChildren<CrystalScrt>();
                    if (crystalScrt)
                    {
                        crystalScrt.isVisible = true;
                    }
                }
            }
            // When several names match, this is the crystal of the last one that had a
            // CrystalScrt.
            return crystalScrt;
        }

        /// <summary>
        /// Set fx_blink on visible crystals. Example: skeleton.SetCrystalsBlink(2f);
        /// </summary>
        /// <param name="crystal_blinking_delay"></param>
        public void SetCrystalsBlink(float crystal_blinking_delay)
        {
            if (skAnimCtrls != null && skAnimCtrls.Length > 0)
            {
                for (int i = 0; i < skAnimCtrls.Length; i++)
                {
                    var crystalScrts = skAnimCtrls[i].GetComponentsInChildren<CrystalScrt>();

                    for (int cr = 0; cr < crystalScrts.Length; cr++)
                    {
                        if (crystalScrts[cr].isVisible)
                        {
                            // Each skeleton's start is pushed back by 2 s per index; with a delay
                            // of 2, the visible crystals of skeleton 0 blink from 2 s, skeleton 1
                            // from 4 s and skeleton 2 from 6 s.
                            crystalScrts[cr].EffectBlink(crystal_blinking_delay + i * 2, 4f, 8f);
                        }
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Draws the accumulated sLog in a fixed 300x500 area while guiShow is true.
        /// </summary>
        private void OnGUI()
        {
            GUI.color = Color.blue;
            if (guiShow)
            {
                GUI.Label(new Rect(100, 100, 300, 500), sLog);
            }
        }
    }

}
