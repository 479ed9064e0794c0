using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using UnityEngine;
using Cyvibex.Models.Tasks;
using Cyvibex.Models.Results;
using Cyvibex.IO;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;

namespace Cyvibex.TaskScripts {
    /// <summary>
    /// Draw-by-dots view of the colorize task: each image's vector file holds its dots as circles,
    /// numbered in the order they stand in the file. The child taps the dots from 1 on; each right
    /// dot is joined to the one before by a line, a wrong one only sounds. When the last dot of an
    /// image is joined its picture appears, and the next image follows. Each image is one star.
    /// </summary>
    public class TaskDrawByDotsScript : TaskScript {
        TaskColorizeImage task;
        TaskColorizeImageResult result;
        List<Vector2>[] dots;
        GameObject[] slides;
        SunSprite[] pictures;
        int imageIdx;
        int dotIdx;
        bool isNewDrawn;

        void Start() {
            task = (TaskColorizeImage)InitCurrentTask();
            if (task == null)
                return;
            if (task.images == null || task.images.Length == 0) {
                Debug.LogWarning("TaskDrawByDots: no images, quitting.");
                Quit("");
                return;
            }
            result = (TaskColorizeImageResult)LessonResult.GetTaskResult(task);
            LoadTaskAreas(SetAreas);
        }

        void SetAreas(Task.Area[] areasData, BoxCollider bkgCollider) {
            Storage.GetStrings(task.images.Select(img => img.vectorImagePath).ToArray(), svgs => {
                Storage.GetTextures(task.images.Select(img => img.rasterImagePath).ToArray(), textures => {
                    CreateSlides(svgs, textures);
                    LoadResult();
                    SetTask();
                });
            });
        }

        /// <summary>
        /// The dots (circle centres) of an SVG in file order, as parts 0..1 of its view box from the
        /// lower left corner; the view box is also given back.
        /// </summary>
        static List<Vector2> ReadDots(string svg, out Vector2 viewSize) {
            var list = new List<Vector2>();
            viewSize = Vector2.one;
            if (string.IsNullOrEmpty(svg))
                return list;
            XElement root = XDocument.Parse(svg).Root;
            Vector2 min = Vector2.zero;
            string viewBox = (string)root.Attribute("viewBox");
            if (!string.IsNullOrEmpty(viewBox)) {
                float[] box = viewBox.Split(new[] { ' ', ',' }, System.StringSplitOptions.RemoveEmptyEntries).Select(ParseNum).ToArray();
                min = new Vector2(box[0], box[1]);
                viewSize = new Vector2(box[2], box[3]);
            } else {
                viewSize = new Vector2(ParseNum((string)root.Attribute("width")), ParseNum((string)root.Attribute("height")));
            }
            foreach (XElement circle in root.Descendants().Where(e => e.Name.LocalName == "circle")) {
                Vector2 p = new Vector2(ParseNum((string)circle.Attribute("cx")), ParseNum((string)circle.Attribute("cy"))) - min;
                list.Add(new Vector2(p.x / viewSize.x, 1f - p.y / viewSize.y));
            }
            return list;
        }

        static float ParseNum(string s) {
            float v;
            return float.TryParse((s ?? "0").Replace("px", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0f;
        }

        /// <summary>One slide per image in the work area: its picture (hidden until drawn) and its numbered dots.</summary>
        void CreateSlides(string[] svgs, Texture2D[] textures) {
            Vector2 area = (Vector2)oWorkArea.GetComponent<BoxCollider>().size - Vector2.one * 2 * padding;
            dots = new List<Vector2>[task.images.Length];
            slides = new GameObject[dots.Length];
            pictures = new SunSprite[dots.Length];
            float dotSize = ScreenHeight / 18f;
            for (int i = 0; i < dots.Length; i++) {
                Vector2 viewSize;
                dots[i] = ReadDots(svgs[i], out viewSize);
                // The picture keeps the view box's proportion inside the area.
                float scale = Mathf.Min(area.x / viewSize.x, area.y / viewSize.y);
                Vector2 size = viewSize * scale;
                slides[i] = new GameObject("slide_" + i);
                slides[i].transform.SetParent(oWorkArea.transform, false);
                slides[i].transform.localPosition = new Vector3(0, 0, -1);
                slides[i].SetActive(false);
                pictures[i] = SunSprite.CreateSpriteFromTexture("picture", slides[i].transform, size, textures != null ? textures[i] : null);
                pictures[i].Alpha = 0f;
                for (int d = 0; d < dots[i].Count; d++) {
                    dots[i][d] = new Vector2((dots[i][d].x - 0.5f) * size.x, (dots[i][d].y - 0.5f) * size.y);
                    SunSprite dot = TaskUtils.CreatePanel(slides[i].transform, new Vector3(dots[i][d].x, dots[i][d].y, -0.2f), Vector2.one * dotSize, 1f, CyvibexColors.Blue, 0, CyvibexColors.Blue);
                    dot.name = "dot_" + d;
                    dot.gameObject.tag = "item";
                    dot.gameObject.AddComponent<ItemAnim>().itemId = d;
                    ISunText number = UTextCreate.CreateUiTextGO(dot.gameObject, "number", true);
                    number.Init(Vector2.one * dotSize, dotSize * 0.5f, Color.white, (d + 1).ToString());
                    number.transf.localPosition = new Vector3(0, 0, -0.1f);
                }
            }
            ShowImage(0);
        }

        void ShowImage(int idx) {
            imageIdx = idx;
            dotIdx = 0;
            for (int i = 0; i < slides.Length; i++)
                slides[i].SetActive(i == idx);
            // An image without dots is drawn at once.
            if (dots[idx].Count == 0)
                FinishImage(true);
        }

        void Update() {
            if (!InitBaseTaskUpdate())
                return;
            RaycastHit hit;
            if (InputS.GetMouseButtonDown(0) && Physics.Raycast(mainCamera.ScreenPointToRay(posMouse), out hit, RayDistance) && hit.collider.tag == "item")
                TapDot(hit.collider.GetComponent<ItemAnim>().itemId);
        }

        /// <summary>
        /// Taps the dot of the current image: the next dot in order is joined to the one before,
        /// any other only plays the failure sound. Returns whether it was the right dot.
        /// </summary>
        public bool TapDot(int idx, bool isLoad = false) {
            if (idx != dotIdx || imageIdx >= dots.Length || dotIdx >= dots[imageIdx].Count) {
                if (!isLoad)
                    soundControl.PlayNewAudioOnce(soundControl.failureClip);
                return false;
            }
            if (idx > 0)
                DrawLine(dots[imageIdx][idx - 1], dots[imageIdx][idx]);
            slides[imageIdx].transform.Find("dot_" + idx).GetComponent<SunSprite>().Color = ColorUtils.cyvibexColors[CyvibexColors.Green];
            dotIdx++;
            if (!isLoad) {
                isNewDrawn = true;
                soundControl.PlayNewAudioOnce(soundControl.buttonClickDown);
                StopHintHelper();
            }
            if (dotIdx == dots[imageIdx].Count)
                FinishImage(isLoad);
            return true;
        }

        /// <summary>A line as a thin bar from one dot to the other.</summary>
        void DrawLine(Vector2 from, Vector2 to) {
            Vector2 dir = to - from;
            SunSprite line = TaskUtils.CreateOverlay(slides[imageIdx].transform, new Vector2(dir.magnitude, padding * 0.4f), ColorUtils.cyvibexColors[CyvibexColors.Black], "line", false, false);
            line.transform.localPosition = new Vector3((from.x + to.x) / 2, (from.y + to.y) / 2, -0.1f);
            line.transform.localRotation = Quaternion.Euler(0, 0, (float)System.Math.Atan2(dir.y, dir.x) * Mathf.Rad2Deg);
        }

        /// <summary>The picture shows up, the image counts, and the next image (if any) follows.</summary>
        void FinishImage(bool isLoad) {
            pictures[imageIdx].DoFade(1f, isLoad ? 0f : 1f);
            CheckAllCorrect(isLoad);
            if (imageIdx < dots.Length - 1)
                ShowImage(imageIdx + 1);
        }

        /// <summary>Stars for the images drawn; done when the last image is.</summary>
        public bool CheckAllCorrect(bool isLoad = false) {
            int drawn = imageIdx + (dotIdx >= dots[imageIdx].Count ? 1 : 0);
            bool isAll = drawn == dots.Length;
            SelectedAnswCount = drawn;
            NotifyOnNewAnswerGiven(isAll, isLoad);
            return isAll;
        }

        int DotsJoined {
            get {
                int joined = dotIdx;
                for (int i = 0; i < imageIdx; i++)
                    joined += dots[i].Count;
                return joined;
            }
        }

        /// <summary>
        /// Saves each image as drawn or not and the share of all dots joined (painted_percent), from
        /// which LoadResult joins the same dots again.
        /// </summary>
        public override void SaveResult() {
            if (PreviewMode || !_loaded)
                return;
            if (task == null || dots == null) {
                Debug.LogWarning("no current task init, can't save result!");
                return;
            }
            var taskResult = new TaskColorizeImageResult(task.taskId);
            int total = dots.Sum(d => d.Count);
            for (int i = 0; i < task.images.Length; i++) {
                bool isDrawn = i < imageIdx || i == imageIdx && dotIdx >= dots[i].Count;
                taskResult.AddImageData(task.images[i].imageId, null, null, null, isDrawn, isNewDrawn && i <= imageIdx, (ulong)TimeUtils.EpochSeconds);
            }
            taskResult.paintedPercent = (total > 0 ? DotsJoined * 100 / total : 100).ToString();
            SaveCurrentResult(taskResult);
        }

        void LoadResult() {
            if (result == null)
                return;
            currStatus = result.status;
            int total = dots.Sum(d => d.Count);
            int percent;
            int joined = result.status == TaskResult.Status.Done ? total :
                int.TryParse(result.paintedPercent, out percent) ? (total * percent + 99) / 100 : 0;
            while (DotsJoined < joined && TapDot(dotIdx, true)) {}
            CheckAllCorrect(true);
        }

        /// <summary>The hand taps the next dot.</summary>
        protected override bool AnimHelper() {
            if (!base.AnimHelper() || dots == null || dotIdx >= dots[imageIdx].Count)
                return false;
            Vector3 pos = slides[imageIdx].transform.Find("dot_" + dotIdx).position;
            HandHelper.Instance.AnimHelper(pos, pos, Vector3.zero, "move1(1.0);clreal(0.5);move2(0.5)", true);
            return true;
        }
    }
}
