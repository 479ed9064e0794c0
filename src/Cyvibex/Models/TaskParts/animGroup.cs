using SimpleJSON;

namespace Cyvibex.Models.TaskParts
{
    /// <summary>
    /// Animations played in turn on a skeleton (skeleton_name, or "any") when its bounding box
    /// b_box_name is clicked; inxAnim is the index of the next one and bboxText the text shown on
    /// the box.
    /// </summary>
    public class animGroup
    {
        public string skeleton_name;
        public string b_box_name;
        public string bboxText;
        public string[] anim_names;
        public int inxAnim;

        public animGroup(JSONNode obj)
        {
            skeleton_name = obj["skeleton_name"].Value;
            b_box_name = obj["b_box_name"].Value;
            bboxText = obj["b_box_text"].Value;
            JSONNode namesNode = obj["anim_names"];
            anim_names = new string[namesNode != null && namesNode.IsArray ? namesNode.AsArray.Count : 0];
            for (int i = 0; i < anim_names.Length; i++)
            {
                anim_names[i] = namesNode.AsArray[i].Value;
            }
        }
    }
}
