/*
 * Runs a classify task in which each item group gets a grid cell holding a question bubble, an
 * optional image and a Spine character whose tapped bounding boxes choose an answer. Start
 * validates the groups and seeds empty answers, then a callback chain runs: SetAreas,
 * LoadTextures, CreatePlaseholdersGrid, LoadSpineObjs and SetSpineGO, which lays out the cells and
 * restores saved answers. Update drives idle animations and taps, writing the chosen box name into
 * cAnswers and keeping idle_flags and selected_flags in step. CheckAllCorrect counts filled
 * answers, and SaveResult and LoadResult store them as '|'-joined strings per group.
 */
using System.Collections.Generic;
using UnityEngine;
using Cyvibex.Models.Tasks;
using Cyvibex.Models.Results;
using Cyvibex.IO;
using Cyvibex.Utils;
using Cyvibex.Models.TaskParts;
using Cyvibex.TaskScripts.Common;
using System;


namespace Cyvibex.TaskScripts
{
	public class TaskClassifyChooseScript : TaskScript
	{
		private TaskClassify task;
		/// <summary>
		/// Per-group answer slots: textPartQuest holds the item texts and textPartAnsw the chosen
		/// bounding-box names, with an empty string meaning no answer yet; both arrays are sized to
		/// the group's item count.
		/// </summary>
		private struct СAnswer
		{
			public string[] textPartQuest;
			public string[] textPartAnsw;
		}

		/// <summary>
		/// Indexed by item group; this array is read by Update, CheckAllCorrect, AnimHelper,
		/// SaveResult and LoadResult.
		/// </summary>
		private СAnswer[] cAnswers;
		private GameObject[] images;
		private TaskClassifyResult result;
		private Texture2D[] imageTextures;
		private Texture2D[] imageBgTextures;
		private SkeletAnimControl[] skeletonAnimCtrls;
		/// <summary>
		/// True while a group's character should play the random idle animation rather than replay
		/// its chosen answer.
		/// </summary>
		private bool[] idle_flags;
		/// <summary>
		/// Set by tapping a hard, easy or cant box and cleared by question taps; unselected groups
		/// are returned to idle when another group is tapped.
		/// </summary>
		private bool[] selected_flags;
		/// <summary>
		/// Accumulates frame time and is reset only when a new random group is animated.
		/// </summary>
		private float idle_time = 0f;
		/// <summary>
		/// Keeps the same group from being picked twice in a row for the idle cycle.
		/// </summary>
		private int prev_idx = 0;
		private GameObject[] oGridCellAreas;
		/// <summary>
		/// Story spines collected from the item groups, in group order, to be loaded together.
		/// </summary>
		private List<prSpine> lstSpines = new List<prSpine>();
		private readonly bool bAllInOne = true; //для меньшего расхода памяти и ресурсов - одна сцена на 4 персонажа 
		GameObject workAreaObj;
		Task.Area workAreaData;
		/// <summary>
		/// Validates the task data and seeds the answer slots before area loading begins; any
		/// invalid shape calls Quit and stops the chain.
		/// </summary>
		private void Start()
		{
			task = (TaskClassify)InitCurrentTask();
			if (task == null)
			{
				return;
			}
			// The title has "<br>" removed before use.
			sTitle = sTitle.Replace("<br>", "");//временно. В админке в title случайно добавились <br> 
			if(!PreviewMode)
			{
				frwButtonTScript.SetCircleTimer(-1);
			}
			

			if (task.itemGroups == null)
			{
				Debug.LogError(" task.itemGroups is NULL");
				Quit();
				return;
			}
			if (task.itemGroups.Length == 0)
			{
				Debug.LogWarning("No Item Groups !");
				Quit();
				return;
			}
			// Only one group or an even count passes: 1, 2 and 4 groups continue, while 3 groups
			// quit.
			if ((task.itemGroups.Length % 2) != 0 && task.itemGroups.Length != 1)
			{
				Debug.LogWarning("The number of groups is not yet supported if they are odd!");
				Quit();
				return;
			}
			cAnswers = new СAnswer[task.itemGroups.Length];
			idle_flags = new bool[task.itemGroups.Length];
			selected_flags = new bool[task.itemGroups.Length];
			for (int i = 0; i < task.itemGroups.Length; i++)
			{
				Models.TaskParts.itemGroup.Items[] items = task.itemGroups[i].items;
				if (items == null || items.Length == 0)
				{
					Debug.LogWarning("No Items !");
					Quit();
					return;
				}
				// Each group ends with answers all set to "" and questions copied from item k's
				// text, so a group of 2 items gets two empty answer slots.
				for (int j = 0; j < items.Length; j++)
				{
					cAnswers[i].textPartAnsw = new string[items.Length];
					cAnswers[i].textPartQuest = new string[items.Length];

					for (int k = 0; k < cAnswers[i].textPartAnsw.Length; k++)
					{
						cAnswers[i].textPartAnsw[k] = "";
						cAnswers[i].textPartQuest[k] = items[k].text;

					}
				}
				idle_flags[i] = true;
				selected_flags[i] = false;
			}
			LoadTaskAreas(SetAreas);
		}
		/// <summary>
		/// Picks the area named "work" as the grid parent, pushing it to z -0.1; if several areas
		/// share that name, the last one wins.
		/// </summary>
		private void SetAreas(Task.Area[] areasData, BoxCollider bkgCollider)
		{


			for (int i = 0; i < areasData.Length; i++)
			{
				if (areasData[i].name == "work")
				{
					Vector3 pos1 = areasData[i].oArea.transform.localPosition;
					pos1.z = -0.1f;
					areasData[i].oArea.transform.localPosition = pos1;

					workAreaObj = areasData[i].oArea;
					workAreaData = areasData[i];
				}
			}
			// Rows and columns from the task are used unless the area gives both;
			// the product must equal the group count.
			if (workAreaData.itemsGridRows == 0 || workAreaData.itemsGridCols == 0)
			{
				workAreaData.itemsGridRows = task.rows;
				workAreaData.itemsGridCols = task.cols;
			}
			// With 4 groups a 2x2 grid passes, but 2x3 fails this check and quits.
			if (workAreaData.itemsGridRows * workAreaData.itemsGridCols != task.itemGroups.Length)
			{
				Debug.LogWarning("The product of the number of rows by the number of grid columns does not correspond to the number of groups!");
				Quit();
				return;
			}

			// Image paths are requested in group order, so texture i belongs to group i.
			string[] images = new string[this.task.itemGroups.Length]; 
			for (int i = 0; i < task.itemGroups.Length; i++)
			{
				images[i] = task.itemGroups[i].imagePath;
			}
			Storage.GetTextures(images, LoadTextures);
		}


		/// <summary>
		/// Stores the group images, then fetches background textures only when every group has a
		/// non-empty background path; a single empty path makes flagEmpty false and the default
		/// item-area prefab is used instead.
		/// </summary>
		void LoadTextures(Texture2D[] textures)
		{ 
			imageTextures = textures;

			string[] imageBgPath = new string[task.itemGroups.Length];
			bool flagEmpty = true;
			for (int i = 0; i < task.itemGroups.Length; i++)
			{
				imageBgPath[i] = task.itemGroups[i].imageBgPath;
				if(string.IsNullOrEmpty(imageBgPath[i]))
				{
					flagEmpty = false;
				}
			}

			if(flagEmpty)
			{
				Storage.GetTextures(imageBgPath, (Texture2D[] txs) => {
					imageBgTextures = txs;
                    CreatePlaseholdersGrid(workAreaObj);
                });
			}
			else
			{
                CreatePlaseholdersGrid(workAreaObj);
            }
		}
		/// <summary>
		/// Builds the template cell sprite, either from an atlas of background textures or from the
		/// default prefab, and lays out the grid of cells inside the work area.
		/// </summary>
		void CreatePlaseholdersGrid(GameObject parentArea)
		{
			GameObject itemAreaSprite;

			bool bLoadBgImgFromAtlas = false;
			if(imageBgTextures != null)
			{
				string[] bgNames = new string[this.imageBgTextures.Length];
				for (int i = 0; i < imageBgTextures.Length; i++)
				{
					// Sprite names follow texture order, so atlas sprite i is the background of
					// group i, matching SetSprite(i) below.
					bgNames[i] = "bgimage_" + i;
				}
				GameObject atlasBgGO = SpriteCollectionUtils.CreateCollection(imageBgTextures, bgNames, readWrite: true);
				SpriteCollectionUtils.SetCreatedCollection(this.gameObject, "");
				if(atlasBgGO == null)
				{
					Debug.LogWarning("Not create antlas from bgTextures!");
					return;
				}
				itemAreaSprite = atlasBgGO;
				bLoadBgImgFromAtlas = true;
			}
			else
			{
				itemAreaSprite = Instantiate(TaskUtils.CreateItemAreaPref());
			}


			itemAreaSprite.transform.SetParent(transform);
			//   Этот скейл для плесхолдера влияет и на размер картинки, на которой появляется пузырь!!!
			float scale = 0.25f;
			tk2dSlicedSprite sprite = itemAreaSprite.GetComponent<tk2dSlicedSprite>();
			sprite.GetComponent<tk2dSlicedSprite>().scale = new Vector3(scale, scale, 1); 
			sprite.transform.Find("highlightSprite").GetComponent<tk2dSlicedSprite>().scale = new Vector3(scale, scale, 1);
			sprite.borderLeft = 0.45f;
			sprite.borderRight = 0.45f;
			sprite.borderTop = 0.45f;
			sprite.borderBottom = 0.45f;
			// The 2x2 fallback is used only if the work area still has no rows or columns.
			int colsCount = 2; 
			int rowsCount = 2;
			if (this.workAreaData.itemsGridRows != 0 && workAreaData.itemsGridCols != 0)
			{
				colsCount = workAreaData.itemsGridCols;
				rowsCount = workAreaData.itemsGridRows;
			}
			this.oGridCellAreas = TaskUtils.CreateAreasGrid(rowsCount, colsCount, parentArea, new Vector2(CyvibexController.padding, CyvibexController.padding), new Vector2(CyvibexController.padding, CyvibexController.padding), false, TaskChooseAnswers.ItemType.Rect, workAreaData.itemsBgColor, itemAreaSprite);
			if (bLoadBgImgFromAtlas)
			{
				for (int i = 0; i < oGridCellAreas.Length; i++)
				{
					oGridCellAreas[i].GetComponent<tk2dSlicedSprite>().SetSprite(i);
				}
			}
			// The template is destroyed once the grid has been built from it.
			Destroy(itemAreaSprite);
			LoadSpineObjs(imageTextures);

			

		}

		/// <summary>
		/// Registers each group's story spine with its group index and the shared-scene flag, then
		/// loads all skeletons at the size of the first non-null image; with no images the size
		/// stays zero.
		/// </summary>
		void LoadSpineObjs(Texture2D[] textures)
		{

			for(int i=0;i<task.itemGroups.Length;i++)
			{
				if (task.itemGroups[i].storySpine != null)
				{
					task.itemGroups[i].storySpine.idImage = i;
					task.itemGroups[i].storySpine.AllInOne = bAllInOne;
					lstSpines.Add(task.itemGroups[i].storySpine);
				}
			}

			if (lstSpines != null && lstSpines.Count > 0)
			{
				Vector2 texSize = Vector2.zero;
				for (int t = 0; t < textures.Length; t++)
				{
					if (textures[t] != null)
					{
						texSize = new Vector2(textures[t].width, textures[t].height);
						break;
					}
				}
				// The load completes through SetSpineGO.
				SpineLoader.LoadSpineSkeletons(this.gameObject, lstSpines.ToArray(), SetSpineGO, texSize, task.animGroups, task.animBindings);
			}
			else
			{
				Debug.LogWarning("! No Spine objects !");
				Quit();
			}
		}

		/// <summary>
		/// Receives the loaded skeletons, then lays out the cells, restores the saved result and
		/// starts the task; LoadResult must follow the layout because it drives skeletonAnimCtrls.
		/// </summary>
		void SetSpineGO(SkeletAnimControl[] skAnimCtrls)
		{
			if (skAnimCtrls == null)
			{ 
				Debug.LogError("Spine Skeleton is null");
				Quit();
				return;
			}
			if (bAllInOne)
			{
				// In shared mode the first loaded controller serves cell 0 and clones serve the
				// other cells; only clones call InitAnimations.
				this.skeletonAnimCtrls = new SkeletAnimControl[oGridCellAreas.Length];
				for (int i = 0; i < this.skeletonAnimCtrls.Length; i++)
				{

					if (skAnimCtrls[0] != null)
					{
						if (i == 0)
						{
							this.skeletonAnimCtrls[i] = skAnimCtrls[0];
						}
						else
						{
							this.skeletonAnimCtrls[i] = Instantiate(skAnimCtrls[0]);
						}
						// Scale grows with distance from an aspect of 0.46: at safeAspect 0.56 it
						// is 0.9 + 0.1 * 0.67 = 0.967.
						float skScale = 0.9f + Mathf.Abs(CyvibexController.safeAspect-0.46f)*0.67f;
						this.skeletonAnimCtrls[i].transform.localScale = new Vector3(skScale,skScale,1);
						if (i > 0)
						{
							this.skeletonAnimCtrls[i].InitAnimations(this.transform, task.animGroups);
						}
						// The "i_" prefix is what Update parses back with Substring(0, 1) to find
						// the group, so only indices 0 to 9 map correctly.
						this.skeletonAnimCtrls[i].name = i.ToString() + "_" + this.skeletonAnimCtrls[i].name;
						this.skeletonAnimCtrls[i].SetFirstAnimToStart();
					}

				}
			}
			else
			{
				this.skeletonAnimCtrls = skAnimCtrls;
			}

			AddBubblePlaceholders(oGridCellAreas); 

			result = (TaskClassifyResult)LessonResult.GetTaskResult(this.task);
			LoadResult();
			SetTask();
		}

	
		/// <summary>
		/// Fills each cell from top to bottom: a question bubble, the group image below it and the
		/// skeleton centred in the remaining height, all measured from the first cell's collider.
		/// </summary>
		void AddBubblePlaceholders(GameObject[] oPlaceholders)
		{
			images = new GameObject[imageTextures.Length];
			float bubbleHeight = oPlaceholders[0].GetComponent<BoxCollider>().size.y * 0.25f;
			float imHeight = oPlaceholders[0].GetComponent<BoxCollider>().size.y * 0.5f;

			// Starts high so the smallest bubble font size found below replaces it, and that size
			// is then applied to every bubble for a uniform look.
			int fontSizeMin = 1000;

			float currWidth = oPlaceholders[0].GetComponent<BoxCollider>().size.x;
			GameObject[] oBubbles = new GameObject[oPlaceholders.Length];


			for (int i = 0; i < oPlaceholders.Length; i++)
			{
				// A cell beyond the group count loses its skeleton component and ends the loop.
				if (i >= task.itemGroups.Length)
				{ 
					Destroy(skeletonAnimCtrls[i]);
					break;
				}
				oPlaceholders[i].tag = "ltrspr";

				oBubbles[i] = TaskUtils.CreateBubble(cAnswers[i].textPartQuest[0], new Vector2(currWidth, bubbleHeight),
					"BubblePlaceholder_" + i, oPlaceholders[i].transform, -5f, false,0f,0f, new Vector4(CyvibexController.padding / 4f, 0f, CyvibexController.padding / 4f, CyvibexController.padding / 4f), "Textures/white_bubble", new Color(1f,1f,1f,0f), workAreaData.itemsFontColor, default(Color), true, TaskUtils.Anchor.UpperCenter);
				Vector3 posBubble = oBubbles[i].transform.localPosition;
				posBubble.y = oPlaceholders[i].GetComponent<BoxCollider>().size.y / 2f - oBubbles[i].GetComponent<BoxCollider>().size.y / 2f;
				oBubbles[i].transform.localPosition = posBubble;

				string auditory_str = "";
				// Item texts are joined with a trailing '|', for example "cat|dog|".
				for (int j = 0; j < task.itemGroups[i].items.Length; j++)
				{
					auditory_str += task.itemGroups[i].items[j].text + "|";
				}
				oPlaceholders[i].GetComponent<ItemAnim>().text = auditory_str;

				float imgHeight = 0;
				if (imageTextures[i] != null)
				{
					// Width is the image height divided by the height/width ratio, capped at the
					// cell width; currHeight holds that width. For a 200x100 texture with imHeight
					// 100 the width is 200, and in a 150-wide cell it becomes 150 with height 75.
					float picRatio = (float)imageTextures[i].height / (float)imageTextures[i].width;
					float currHeight = imHeight / picRatio;
					imgHeight = imHeight;

					if (currHeight > currWidth)
					{
						currHeight = currWidth;
						imgHeight = currHeight * picRatio;
					}
					images[i] = TaskUtils.CreateSpriteQuadRounded(imageTextures[i], new Vector2(currHeight, imgHeight),null,"",0.15f,TaskUtils.Anchor.MiddleCenter);
					images[i].AddComponent<MeshCollider>();
					// The texture reference is dropped once its sprite exists.
					imageTextures[i] = null;
				}
				else
				{
					images[i] = new GameObject();
				}
				images[i].transform.parent = oPlaceholders[i].transform;
				images[i].name = "img_" + i;
				Vector3 posImg = new Vector3(0f, 0f, -30f);
				// For a cell 400 high with a 100-high bubble and a 150-high image, the bubble sits
				// at y 150 and the image centre at 200 - 100 - 75 = 25.
				posImg.y = oPlaceholders[i].GetComponent<BoxCollider>().size.y / 2f - oBubbles[i].GetComponent<BoxCollider>().size.y - imgHeight / 2f;
				images[i].transform.localPosition = posImg;

				if (skeletonAnimCtrls != null && skeletonAnimCtrls.Length == oPlaceholders.Length && skeletonAnimCtrls[i] != null)
				{
					skeletonAnimCtrls[i].transform.parent = oPlaceholders[i].transform;
					skeletonAnimCtrls[i].transform.localScale *= 0.4f;
					Vector3 posSkel = new Vector3(0f, 0f, -50f);
					
					float baseHeight = oPlaceholders[i].GetComponent<BoxCollider>().size.y - oBubbles[i].GetComponent<BoxCollider>().size.y - imgHeight;
					// Continuing that example, baseHeight is 150 and the skeleton lands at 200 -
					// 100 - 150 - 75 = -125, the middle of the leftover space.
					posSkel.y = oPlaceholders[i].GetComponent<BoxCollider>().size.y / 2f - oBubbles[i].GetComponent<BoxCollider>().size.y - imgHeight - baseHeight/2f;
					skeletonAnimCtrls[i].transform.localPosition = posSkel;
				}

				int bubFontSize = oBubbles[i].GetComponent<BubbleUI_Script>().GetFontSize();
				if (bubFontSize < fontSizeMin)
					fontSizeMin = bubFontSize;
			}
			//изменяем шрифт всем бабблам
			for (int i = 0; i < oBubbles.Length; i++)
			{
				if(oBubbles[i]!=null)
				{
					BubbleUI_Script bubbs = oBubbles[i].GetComponent<BubbleUI_Script>(); 
					if (bubbs!=null)
					{
						bubbs.ForceSetFontSize(fontSizeMin); 
						bubbs.SetTextToCenter();
					}
				}
			}
			imageTextures = null;
		}

		/// <summary>
		/// Every frame after base setup it may animate one random group, then handles taps on
		/// images in 3D and on skeleton bounding boxes in 2D.
		/// </summary>
		void Update()
		{
			if (!InitBaseTaskUpdate(false, true))
			{
				return;
			}
			idle_time += Time.deltaTime;
			if(idle_time > 1.2f)
			{
				int index = UnityEngine.Random.Range(0,task.itemGroups.Length);
				// Picking the previous group again leaves idle_time unchanged, so another group is
				// tried on the next frame.
				if(index != prev_idx)
				{
					if(idle_flags[index])
					{
						skeletonAnimCtrls[index].GetComponent<SkeletAnimControl>().PlayAnim(0, "idle", false, (1.1f + UnityEngine.Random.value * 0.4f), 0);
					}
					else
					{
						// An answered group replays its answer as a node animation: "hard1_box"
						// gives "hard" plus "_node", i.e. "hard_node", started only when track 0
						// is empty or has finished.
						string part_anws = cAnswers[index].textPartAnsw[0];
						if (part_anws.Length > 0)
						{
							string anim_name = part_anws.Substring(0, part_anws.IndexOf("1_box"));
							anim_name += "_node";
							Spine.TrackEntry entry = skeletonAnimCtrls[index].GetComponent<Spine.Unity.SkeletonAnimation>().state.GetCurrent(0);
							if (entry == null)
							{
								skeletonAnimCtrls[index].GetComponent<Spine.Unity.SkeletonAnimation>().state.ClearTracks();
								skeletonAnimCtrls[index].GetComponent<SkeletAnimControl>().PlayAnim(0, anim_name, false, 1.5f, 0);
							}
							else if (entry.IsComplete)
							{
								skeletonAnimCtrls[index].GetComponent<Spine.Unity.SkeletonAnimation>().state.ClearTracks();
								skeletonAnimCtrls[index].GetComponent<SkeletAnimControl>().PlayAnim(0, anim_name, false, 1.5f, 0);
							}
						}
					}
					idle_time = 0f;
					prev_idx = index;
				}
			}
			if (InputS.GetMouseButtonDown(0))
			{
				Vector2 pos2d = posDrag;
				RaycastHit hit;
				if(Physics.Raycast(CyvibexController.mainCamera.ScreenPointToRay(posMouse),out hit))
				{
					// A tap on an image resets its cell: the sibling whose name contains "_spine"
					// has its group index read from its first character, its answer cleared, and
					// it goes back to question1_box.
					if(skeletonAnimCtrls!= null && hit.collider.name.Substring(0,3) == "img")
					{
						Transform tr_parent = hit.collider.transform.parent.transform;
						for(int i=0;i<tr_parent.childCount;++i)
						{
							if(tr_parent.GetChild(i).name.IndexOf("_spine")>-1)
							{
								int spine_idx = -1;
								int.TryParse(tr_parent.GetChild(i).name.Substring(0, 1), out spine_idx);
								if(spine_idx>=0)
								{
									cAnswers[spine_idx].textPartAnsw[0] = "";
									CheckAllCorrect();
									idle_flags[spine_idx] = false;
									selected_flags[spine_idx] = false;
									// Other unselected groups are sent back to the idle animation.
									for(int j=0;j< task.itemGroups.Length;j++)
									{
										if(j!=spine_idx && selected_flags[j] == false)
										{
											idle_flags[j] = true;
											skeletonAnimCtrls[j].GetComponent<SkeletAnimControl>().PlayAnim(0, "idle", false, 1000f, 0);
										}
									}
								}
								tr_parent.GetChild(i).GetComponent<SkeletAnimControl>().PlayNext2("question1_box", false, true,true,0,1.5f);
							}
						}
					}
				}
				// A 2D hit on a skeleton bounding box names the animation to play; the parent's
				// name prefix gives the group index, and hits named "canvas" are ignored.
				RaycastHit2D tapedObj2D = Physics2D.Raycast(pos2d,Vector2.zero);
				if(tapedObj2D.collider!=null && skeletonAnimCtrls != null)
				{
					Transform tr_parent = tapedObj2D.collider.transform.parent.transform;
					if(tr_parent.name.IndexOf("spine")>-1)
					{
						int spine_idx = -1;
						int.TryParse(tr_parent.name.Substring(0, 1), out spine_idx);
						if(spine_idx>=0)
						{ 
							string animName = tapedObj2D.collider.name;
							if(animName!="canvas")
							{
								tr_parent.GetComponent<SkeletAnimControl>().PlayNext2(animName,false, true, true, 0, 1.5f);
								if(tr_parent.GetComponent<SkeletAnimControl>().isBoundBoxTextExist(animName)) //это выбор ответа, а не "переключение" анимации между выбором 
								{//если это выбор ответа
									cAnswers[spine_idx].textPartAnsw[0] = animName;
								}
								else if(animName.IndexOf("question")>-1) //если click на 1-й анимации - снимаем выбранность
								{
									cAnswers[spine_idx].textPartAnsw[0] = "";
								}
								//общее для любого click'а по спайну
								idle_flags[spine_idx] = false;
								// hard, easy and cant boxes mark the group as selected and
								// question unmarks it; any other box name leaves selected_flags as
								// it is.
								if (animName.IndexOf("hard") > -1)
								{
									selected_flags[spine_idx] = true;
								}
								else if (animName.IndexOf("easy") > -1)
								{
									selected_flags[spine_idx] = true;
								}
								else if (animName.IndexOf("cant") > -1)
								{
									selected_flags[spine_idx] = true;
								}
								else if (animName.IndexOf("question") > -1)
								{
									selected_flags[spine_idx] = false;
								}
									for (int j = 0; j < task.itemGroups.Length; j++)
								{
									if(j!=spine_idx && selected_flags[j] == false)
									{
										idle_flags[j] = true;
										skeletonAnimCtrls[j].GetComponent<SkeletAnimControl>().PlayAnim(0, "idle", false, 1000f, 0);
									}
								}
								StopHintHelper();
								CheckAllCorrect();
							}
						}
					}
				}
			} 
		}


		private void DoneEffect()
		{
			for (int i = 0; i < oGridCellAreas.Length; i++)
				TaskUtils.DoFade(oGridCellAreas[i].GetComponent<tk2dBaseSprite>(), 0f, 1f, 0f);
		}

		/// <summary>
		/// Counts non-empty answers across all groups and fades the cells once every slot is
		/// filled; it checks completeness only, not correctness. With 4 groups and 3 answers it
		/// reports 3 and returns false. isLoad tells listeners the call comes from restoring a
		/// result.
		/// </summary>
		private bool CheckAllCorrect(bool isLoad = false)
		{
			int anw_num = 0;
			bool allPlaced = true;
			if (task != null)
			{ 
				for(int i=0;i<cAnswers.Length;i++)
				{
					for(int j=0;j<cAnswers[i].textPartAnsw.Length;j++)
					{
						if(cAnswers[i].textPartAnsw[j ] == "") 
						{ 
							allPlaced = false;
						}
						else
						{

							++anw_num; 
						}
					}
				}
			}
			if (allPlaced)
			{ 
				DoneEffect();
			} 
			SelectedAnswCount = anw_num;
			showDonePanelDelayedForOldNav = true;
			NotifyOnNewAnswerGiven(allPlaced, isLoad);
			return allPlaced;
		}

		/// <summary>
		/// A replayed task earns no extra points; otherwise a positive additionalPoints value is
		/// kept, or the classify diamond reward is used.
		/// </summary>
		public override void OnClickCheckMarkBtn()
		{
			task.additionalPoints = (task.lesson.TaskReplaysGetCount(task.taskId) > 0) ? 0 : (task.additionalPoints > 0) ? task.additionalPoints : CyvibexController.diamondsRewardForClassify;
		}

		/// <summary>
		/// Points the hand helper at the question1_box of the first group still lacking an answer,
		/// and stops the helper once every group is answered.
		/// </summary>
		protected override bool AnimHelper()
		{
			if (!base.AnimHelper())
			{
				return false;
			}
			int empty_anw_idx = -1;
			if (task != null)
			{ 
				 
				for (int i = 0; i < this.cAnswers.Length; i++)
				{
					
					for (int j = 0; j < cAnswers[i].textPartAnsw.Length; j++)
					{
						if (cAnswers[i].textPartAnsw[j] == "")
						{
							empty_anw_idx = i; 
							break;
						}  
					}
					if (empty_anw_idx != -1)
					{
						break;
					} 
				}
			}
			if (empty_anw_idx == -1)
			{
				HandHelper.AnimHelperStop();
				return false;
			}
			if (skeletonAnimCtrls == null || skeletonAnimCtrls.Length == 0)
			{
				return false;
			}
			Transform targetObj = skeletonAnimCtrls[empty_anw_idx].transform.Find("question1_box"); //ищем box для 1й анимации - Началом перетаскивания считаем этот bbox.
			if (targetObj == null)
			{
				return false;
			}
			Vector3 targetFirstPos = targetObj.transform.position;
			// The height comes from the first RectTransform found among this object's children.
			float targetHeight = this.GetComponentInChildren<RectTransform>().sizeDelta.y;
			
			Vector3 targetSecondPos = targetFirstPos;
			targetSecondPos.y -= targetHeight / 2; //Вводим смещение, так как при перетаскивании вниз, точка взятия объекта находится не по центру двига, а снизу!! 
			
			
			HandHelper.Instance.AnimHelper(targetFirstPos, targetSecondPos, new Vector2(), "move1(1.0);down(0.5);up(0.5);move2(1.0);",true); 
			return true;
		}

		/// <summary>
		/// Stores each group's answer parts joined with trailing '|', so ["hard1_box"] is stored as
		/// "hard1_box|" and an unanswered group as "", then sets Done or FullyViewed from
		/// isCorrectAllAnswers.
		/// </summary>
		public override void SaveResult()
		{
			if (PreviewMode || !_loaded)
			{
				return;
			} 
			if (task == null)
			{
				Debug.LogWarning("no current task init, can't save result!");
				return;
			}


			TaskClassifyResult currentTaskResult = (TaskClassifyResult)LessonResult.GetTaskResult(this.task);
			if (currentTaskResult == null)
			{ 
				currentTaskResult = new TaskClassifyResult(this.task.taskId);
			}
			if (cAnswers == null)
				return;
			currentTaskResult.answers = new string[cAnswers.Length];
			for(int i=0;i< cAnswers.Length;i++)
			{
				if(cAnswers[i].textPartAnsw!= null)
				{ 
					for(int j=0;j<cAnswers[i].textPartAnsw.Length;j++)
					{
						if (cAnswers[i].textPartAnsw[j].Length > 0)
							currentTaskResult.answers[i] += cAnswers[i].textPartAnsw[j] + "|";
						else
							currentTaskResult.answers[i] = currentTaskResult.answers[i] ?? "";
					} 
				} 
			}
			if(isCorrectAllAnswers)
			{
				currStatus = TaskResult.Status.Done; 
			}
			else
			{
				currStatus = TaskResult.Status.FullyViewed; 
			}
			SaveCurrentResult(currentTaskResult);
		}

		/// <summary>
		/// Restores answers only when the saved count matches the group count; a null entry quits
		/// the task.
		/// </summary>
		private void LoadResult()
		{
			if (result == null || result.answers == null || result.answers.Length == 0 || cAnswers.Length != result.answers.Length)
			{
				return;
			}
			for (int i = 0; i < cAnswers.Length; i++)
			{
				if (i < result.answers.Length)
				{
					if (result.answers[i] == null)
					{
						Debug.LogWarning("answers is null !");
						Quit();
						return;
					}
					// Empty parts are dropped, so "hard1_box|" gives one part, placed in slot 0.
					string[] anw_parts = result.answers[i].Split(new char[]  { '|' }, StringSplitOptions.RemoveEmptyEntries);
					for (int j=0;j< anw_parts.Length;j++)
					{
						cAnswers[i].textPartAnsw[j] = anw_parts[j];
					}
					
				}
			}
			for (int i = 0; i < cAnswers.Length; i++)
			{
				if (cAnswers[i].textPartAnsw == null || cAnswers[i].textPartAnsw.Length == 0)
				{
					continue;
				}
				string part_anws = cAnswers[i].textPartAnsw[0];
				if (part_anws.Length > 0)
				{ 
					//Если загружен уже в конец анимированный спайн, то нужно этот спайн перевести в анимацию выбранного ответа
					this.skeletonAnimCtrls[i].GetComponent<SkeletAnimControl>().SetAnimationToEnd(part_anws);
					
				}
			}

			// Status is restored before CheckAllCorrect runs with isLoad set.
			currStatus = result.status;
			CheckAllCorrect(true);

		}
	}
}
