/*
 * Runs the per-frame loop for possessing an enemy. Update ticks the manager's cheats and drops
 * possession when the enemy object is gone or inactive. On the host, or outside multiplayer, it
 * also passes input to the current controller. LateUpdate moves each player's voice audio onto the
 * enemy they possess, lets the controller rotate the camera, then pulls the camera back along its
 * view axis behind the enemy, shortening the distance and lifting the view when geometry blocks
 * it. Reflected enemy fields are cached statically, while the smoothed distance, lift and Elsa
 * blend are per-instance state that resets whenever the possessed enemy changes.
 */
using UnityEngine;
using Photon.Pun;
using HarmonyLib;

namespace RepoOmniPossession
{
    // 说明：
    // 1. DefaultExecutionOrder(10000)：在其他脚本之后执行
    // 2. 镜头计算全部放在 LateUpdate（晚于 Unity 动画修改），避免镜头抖动
    // 3. 语音同步：根据玩家的自定义属性查找被附身怪物的位置，并将语音源移动过去
    [DefaultExecutionOrder(10000)]
    public class PossessionUpdater : MonoBehaviour
    {
        /// <summary>
        /// Reflection handle for the snatcher's ceilingState field. The cached flag is set even
        /// when the lookup returns null, so a missing field is never searched for again.
        /// </summary>
        private static System.Reflection.FieldInfo f_snatcherCeilingState;
        private static bool snatcherFieldCached = false;
        /// <summary>
        /// Reflection handle for Elsa's currentState field, cached once under the same rule as the
        /// snatcher field.
        /// </summary>
        private static System.Reflection.FieldInfo f_elsaCurrentState;
        private static bool elsaFieldCached = false;

        private void Update()
        {
            // Cheats tick every frame before the possession check, so they run even when nothing
            // is possessed.
            OmniPossessionManager.TickCheats();

            if (!OmniPossessionManager.IsPossessed) return;

            // 安全检查：如果怪物被销毁，则自动退出附身
            if (OmniPossessionManager.CurrentEnemyObject == null || !OmniPossessionManager.CurrentEnemyObject.activeInHierarchy)
            {
                // This check comes before the master-client gate, so possession is dropped on
                // every client, including non-hosts.
                OmniPossessionManager.ExitPossession();
                return;
            }

            // 联机模式下，只有房主 Master Client 执行物理计算
            if (SemiFunc.IsMultiplayer() && !PhotonNetwork.IsMasterClient)
            {
                // Non-host clients in multiplayer skip input and movement; when
                // SemiFunc.IsMultiplayer reports false, the local instance drives.
                return;
            }

            // 调用控制器逻辑（通用化后的输入统一映射及处理）
            if (OmniPossessionManager.CurrentController != null)
            {
                OmniPossessionManager.CurrentController.HandleInputAndMovement();
            }
        }

        // 将摄像机更新移到 LateUpdate，确保覆盖在怪物动画状态机之后，彻底消除抽搐
        private void LateUpdate()
        {
            // Voice sync runs before the possession check, so voice sources are moved or restored
            // for all players even when this client possesses nothing.
            SyncAllPlayersVoice();

            if (!OmniPossessionManager.IsPossessed || OmniPossessionManager.CurrentController == null)
                return;

            // 处理鼠标视角旋转
            OmniPossessionManager.CurrentController.HandleCamera();
            
            // 应用自适应防穿透动态摄像机
            ApplyAdaptiveCameraCollision();
        }

        // =========================================================================
        // 自适应防穿透第三人称摄像机
        // 在 LateUpdate 中执行，确保动画帧不会覆盖相机位置
        // 动态测量怪物实际高度偏移，且被遮挡时快速拉近，防视角卡进地底或头部
        // =========================================================================
        private GameObject lastCameraEnemy = null;
        /// <summary>
        /// Smoothed distance from the view point back to the camera. It snaps to projDist when the
        /// enemy changes, then eases toward the target each frame.
        /// </summary>
        private float currentCameraDist = 3.5f;
        /// <summary>
        /// Smoothed upward lift added to the view point while the camera is occluded from behind.
        /// </summary>
        private float currentHeadLift = 0.0f;
        /// <summary>
        /// Progress of the Elsa big-form transition from 0 to 1, moved at 2.5 per second, so a full
        /// change takes 0.4 seconds.
        /// </summary>
        private float currentElsaBigBlend = 0.0f;
        /// <summary>
        /// Head room above the view point, measured from renderer bounds; it is remeasured on each
        /// enemy change, and every frame for Elsa.
        /// </summary>
        private float cachedMonsterTopOffset = 0.8f;

        private const float CAM_SPHERE_RADIUS = 0.22f; // 相机探测球体厚度
        private const float WALL_PADDING = 0.15f;      // 避免贴合墙面导致抖动的边距
        private const float MIN_DIST_RATIO = 0.38f;    // 保底距离比例（不让镜头进入模型内部），Elsa 巨型化时过渡到 0.45
        private const float MIN_ABSOLUTE_DIST = 1.25f; // 绝对最小距离，不让镜头进入模型内部

        /// <summary>
        /// Places the camera each frame. It anchors a virtual view point on the camera's forward
        /// axis at the enemy center's depth, then measures head room and backward clearance with
        /// sphere casts that skip the enemy's own colliders. Finally it smooths distance and lift,
        /// sets the position, and keeps the rotation the controller set.
        /// </summary>
        private void ApplyAdaptiveCameraCollision()
        {
            Camera cam = OmniPossessionManager.MainCamera;
            GameObject enemyObj = OmniPossessionManager.CurrentEnemyObject;
            if (cam == null || enemyObj == null) return;

            // Snatcher 保护：只有当它没有处于天花板状态时，才运行相机碰撞
            EnemySnatcher snatcher = enemyObj.GetComponent<EnemySnatcher>();
            if (snatcher != null)
            {
                // 缓存反射字段，避免 LateUpdate 每帧 GetField 反射查询
                if (!snatcherFieldCached)
                {
                    f_snatcherCeilingState = typeof(EnemySnatcher).GetField("ceilingState", 
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    snatcherFieldCached = true;
                }
                if (f_snatcherCeilingState != null)
                {
                    object val = f_snatcherCeilingState.GetValue(snatcher);
                    // Any nonzero ceilingState skips all camera placement, leaving the camera
                    // where the controller put it.
                    int stateVal = val != null ? System.Convert.ToInt32(val) : 0;
                    if (stateVal != 0)
                    {
                        // 仍处于天花板状态，相机直接跳过碰撞检测
                        return;
                    }
                }
            }

            // Colliders under this root belong to the enemy itself and are skipped by every cast
            // below.
            Transform unitRoot = GetEnemyUnitRoot(enemyObj);

            Quaternion rawRotation = cam.transform.rotation;
            // viewDir is the camera's forward axis. The camera is placed at the view point minus
            // viewDir times the distance.
            Vector3 viewDir = rawRotation * Vector3.forward; // 相机朝向（+Z），相机沿其反方向后退

            // 相机当前位置
            Vector3 camEyePos = cam.transform.position;

            // 1. 计算怪物视觉中心点
            Vector3 monsterCenter = enemyObj.transform.position + Vector3.up * 1.0f;
            Enemy enemy = enemyObj.GetComponent<Enemy>();
            if (enemy != null && enemy.CenterTransform != null)
            {
                monsterCenter = enemy.CenterTransform.position;
            }

            // 计算怪物中心在视线轴上的投影深度。
            // 若直接以 monsterCenter 测量头部高度，而相机被往后推开较远，
            // 相机将从头顶斜视下去，透视失真会导致测不到正确的头顶高度
            float projDist = Vector3.Dot(monsterCenter - camEyePos, viewDir);
            // Depth is clamped to the range 2 to 6.5. For example, a center 8 units ahead gives
            // 6.5, and a center level with the camera plane gives 2.
            projDist = Mathf.Clamp(projDist, 2.0f, 6.5f);

            // 计算虚拟视轴锚点：将相机的虚拟观察中心对齐到视线轴上，消除透视偏差
            Vector3 virtualViewPoint = camEyePos + viewDir * projDist;

            EnemyElsa elsa = enemyObj.GetComponent<EnemyElsa>();
            bool isElsa = elsa != null;

            if (lastCameraEnemy != enemyObj)
            {
                // 切换怪物时立即复位相机状态
                lastCameraEnemy = enemyObj;
                // On an enemy switch the distance snaps to projDist rather than gliding from the
                // previous enemy's distance.
                currentCameraDist = projDist;
                currentHeadLift = 0f;
                currentElsaBigBlend = (isElsa && IsElsaInBigForm(elsa, unitRoot)) ? 1f : 0f;
                cachedMonsterTopOffset = MeasureMonsterHeadTopOffset(unitRoot, virtualViewPoint.y, isElsa && currentElsaBigBlend > 0.5f);
            }

            if (isElsa)
            {
                // 实时检测 Elsa 巨型化状态，并根据巨型化过渡进度平滑抬升与后撤视角锚点
                bool isBig = IsElsaInBigForm(elsa, unitRoot);
                // At 60 fps the blend moves about 0.042 per frame toward 1 or 0.
                currentElsaBigBlend = Mathf.MoveTowards(currentElsaBigBlend, isBig ? 1.0f : 0.0f, Time.deltaTime * 2.5f);
                
                if (currentElsaBigBlend > 0.001f)
                {
                    virtualViewPoint += Vector3.up * (1.15f * currentElsaBigBlend);
                    // Blends toward the larger of projDist and 5.5. For example, projDist 3 at
                    // blend 0.5 becomes 4.25.
                    projDist = Mathf.Lerp(projDist, Mathf.Max(projDist, 5.5f), currentElsaBigBlend);
                }
                
                // 实时重新测量 Elsa 巨型化/变小过程中的头顶总高度
                cachedMonsterTopOffset = MeasureMonsterHeadTopOffset(unitRoot, virtualViewPoint.y, currentElsaBigBlend > 0.3f);
            }

            // 射线检测蒙版，包含 Default 层
            int baseMask = UnityEngine.LayerMask.GetMask("Default");
            // GetMask returns 0 when the Default layer name is not found; a mask of 1 still
            // selects layer 0.
            if (baseMask == 0) baseMask = 1;

            // 2. 射线采样 1：测量怪物头部上方的可用空间
            float headTopOffset = cachedMonsterTopOffset;
            // The cast reaches 0.35 beyond the expected head top, so a ceiling just above the head
            // is still detected.
            RaycastHit[] headHits = Physics.SphereCastAll(virtualViewPoint, CAM_SPHERE_RADIUS, Vector3.up, headTopOffset + 0.35f, baseMask, QueryTriggerInteraction.Ignore);
            foreach (var hit in headHits)
            {
                if (hit.collider == null || hit.collider.isTrigger) continue;
                // Each ceiling hit outside the enemy lowers headTopOffset to the hit distance
                // minus 0.2, but not below 0. For example, an offset of 0.8 with a hit at 0.6
                // becomes 0.4.
                if (unitRoot != null && hit.collider.transform.IsChildOf(unitRoot)) continue;
                // 如果遇到头顶天花板，自动收紧抬升偏移
                headTopOffset = Mathf.Min(headTopOffset, Mathf.Max(0.0f, hit.distance - 0.2f));
            }

            // 3. 射线采样 2：从略微抬高的位置，向相机后方发射球体投射检测
            Vector3 cappedEyePos = virtualViewPoint + Vector3.up * Mathf.Min(0.35f, headTopOffset * 0.5f);

            Vector3 castDir = -viewDir; // 相机后退方向
            float finalMaxDist = projDist;
            bool hitWall = false;

            // The backward cast starts from the view point raised by half the head room, at most
            // 0.35, and spans the full projDist.
            RaycastHit[] backHits = Physics.SphereCastAll(cappedEyePos, CAM_SPHERE_RADIUS, castDir, projDist, baseMask, QueryTriggerInteraction.Ignore);
            foreach (var hit in backHits)
            {
                if (hit.collider == null || hit.collider.isTrigger) continue;
                if (unitRoot != null && hit.collider.transform.IsChildOf(unitRoot)) continue;
                
                // 如果遮挡物平坦且位于怪物脚下（如地面），则忽略，
                // 只有在怪物脚部以上高度发生的碰撞才算真正的墙壁
                if (hit.point.y < enemyObj.transform.position.y + WALL_PADDING && hit.normal.y > 0.75f)
                {
                    continue;
                }
                    
                // Hits low on upward-facing surfaces (normal.y above 0.75) are skipped as floor.
                // The nearest remaining hit, pulled in by the padding and kept at least 0.1,
                // limits the distance; a wall at 2.0 gives 1.85.
                float safeDist = Mathf.Max(0.1f, hit.distance - WALL_PADDING);
                if (safeDist < finalMaxDist)
                {
                    finalMaxDist = safeDist;
                    hitWall = true;
                }
            }

            // 4. 多重安全防御，避免贴脸，自适应缩放
            float headLift = 0.0f;
            float effectiveMaxDist = projDist;

            // 对巨型化的 Elsa 设置较大的最小距离，其它怪物保持标准
            float currentAbsMinDist = isElsa ? Mathf.Lerp(MIN_ABSOLUTE_DIST, 2.2f, currentElsaBigBlend) : MIN_ABSOLUTE_DIST;
            // Both floors grow as Elsa grows: at blend 1 the absolute minimum is 2.2 and the ratio
            // is 0.45.
            float currentMinDistRatio = isElsa ? Mathf.Lerp(MIN_DIST_RATIO, 0.45f, currentElsaBigBlend) : MIN_DIST_RATIO;

            if (hitWall && finalMaxDist < projDist)
            {
                // 背后有阻挡，按遮挡程度抬升视角
                float occlusion = 1.0f - Mathf.Clamp01(finalMaxDist / projDist);
                // Lift scales with occlusion and saturates at about 74% blocked. For example,
                // projDist 4 with clearance 2 gives occlusion 0.5, so lift is 0.675 times
                // headTopOffset.
                headLift = headTopOffset * Mathf.Clamp01(occlusion * 1.35f);

                // 距离下限，避免镜头进入模型内部
                float dynamicFloor = Mathf.Max(currentAbsMinDist, projDist * currentMinDistRatio);
                // Here the distance is held at dynamicFloor even if the wall is closer. For
                // example, projDist 4 at ratio 0.38 gives 1.52, which exceeds 1.25.
                effectiveMaxDist = Mathf.Max(finalMaxDist, dynamicFloor);

                // 如果碰撞后剩余距离依然过近（不足 dynamicFloor），从抬升后的位置再次投射，确保不卡墙
                if (finalMaxDist < dynamicFloor)
                {
                    // The retry starts from the full target lift, not the smoothed lift. It does
                    // not skip floor hits, and it clamps each hit distance to at least 0.65.
                    Vector3 retryCastOrigin = virtualViewPoint + Vector3.up * headLift;
                    float retryMaxDist = dynamicFloor;

                    RaycastHit[] retryHits = Physics.SphereCastAll(retryCastOrigin, CAM_SPHERE_RADIUS, castDir, dynamicFloor, baseMask, QueryTriggerInteraction.Ignore);
                    foreach (var hit in retryHits)
                    {
                        if (hit.collider == null || hit.collider.isTrigger) continue;
                        if (unitRoot != null && hit.collider.transform.IsChildOf(unitRoot)) continue;
                        retryMaxDist = Mathf.Min(retryMaxDist, Mathf.Max(0.65f, hit.distance - WALL_PADDING));
                    }
                    // This replaces the floor-clamped value, so the result can fall below
                    // dynamicFloor, down to 0.65.
                    effectiveMaxDist = retryMaxDist;
                }
            }

            // 拉近时快速跟随（26f），拉远时较慢（10f）
            float followSpeed = (effectiveMaxDist < currentCameraDist) ? 26.0f : 10.0f;

            // 5. 时间插值平滑过渡
            currentCameraDist = Mathf.Lerp(currentCameraDist, effectiveMaxDist, Time.deltaTime * followSpeed);
            // Lift eases at rate 14 in both directions.
            currentHeadLift = Mathf.Lerp(currentHeadLift, headLift, Time.deltaTime * 14.0f);

            // 6. 在虚拟视点上叠加抬升量
            Vector3 finalVirtualPoint = virtualViewPoint + Vector3.up * currentHeadLift;
            
            // 7. 沿视线轴向后撤，保证中心点在视轴上
            cam.transform.position = finalVirtualPoint - viewDir * currentCameraDist;

            // 不更改鼠标朝向
            cam.transform.rotation = rawRotation;
        }

        // 同时检测状态名 + 模型高度，解决巨型化前几帧 Big 状态没及时更新的问题
        private bool IsElsaInBigForm(EnemyElsa elsa, Transform unitRoot)
        {
            // The state name is checked first. If no name matches, the method falls back to the
            // height span of enabled, non-particle renderers, which counts as big above 1.8.
            if (elsa == null) return false;

            // 缓存状态字段反射查询，避免每帧 GetField
            if (!elsaFieldCached)
            {
                f_elsaCurrentState = typeof(EnemyElsa).GetField("currentState", 
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                elsaFieldCached = true;
            }
            if (f_elsaCurrentState != null)
            {
                object stateVal = f_elsaCurrentState.GetValue(elsa);
                if (stateVal != null)
                {
                    string s = stateVal.ToString();
                    // Transition names are tested before the plain Big and Small substrings,
                    // because TransformBigToSmall also contains Big and would otherwise count as
                    // big.
                    if (s.IndexOf("TransformSmallToBig", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
                    if (s.IndexOf("TransformBigToSmall", System.StringComparison.OrdinalIgnoreCase) >= 0) return false;
                    if (s.IndexOf("Big", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
                    if (s.IndexOf("Small", System.StringComparison.OrdinalIgnoreCase) >= 0) return false;
                }
            }

            // 降级：直接采样模型几何实际高度，总高度超过 1.8 米视为巨型化
            if (unitRoot != null)
            {
                float realMinY = float.MaxValue;
                float realMaxY = float.MinValue;
                Renderer[] rs = unitRoot.GetComponentsInChildren<Renderer>(false);
                foreach (Renderer r in rs)
                {
                    if (r == null || !r.enabled) continue;
                    if (r is ParticleSystemRenderer) continue;
                    if (r.bounds.min.y < realMinY) realMinY = r.bounds.min.y;
                    if (r.bounds.max.y > realMaxY) realMaxY = r.bounds.max.y;
                }
                // For example, bounds spanning y 0.2 to 2.3 give 2.1 and count as big. With no
                // enabled renderers, max stays below min and the check fails.
                if (realMaxY > realMinY && (realMaxY - realMinY) > 1.8f)
                {
                    return true;
                }
            }

            return false;
        }

        private float MeasureMonsterHeadTopOffset(Transform unitRoot, float baseAnchorY, bool isGiantForm = false)
        {
            // Without a root, fixed defaults are returned: 1.8 for giant form and 0.75 otherwise.
            if (unitRoot == null) return isGiantForm ? 1.8f : 0.75f;
            
            // Starting at the anchor makes the raw offset at least 0.3, even when every renderer
            // sits below the anchor.
            float maxY = baseAnchorY;
            Renderer[] rs = unitRoot.GetComponentsInChildren<Renderer>(false);
            foreach (Renderer r in rs)
            {
                if (r == null || !r.enabled) continue;
                // 剔除粒子特效，防止测量到过高的位置
                if (r is ParticleSystemRenderer) continue;
                if (r.bounds.max.y > maxY)
                {
                    maxY = r.bounds.max.y;
                }
            }
            
            // 根据形态设定顶端抬升上限与下限
            // 巨型化状态允许抬升到 3.2 米
            float maxTop = isGiantForm ? 3.2f : 1.65f;
            float minTop = isGiantForm ? MIN_ABSOLUTE_DIST : 0.55f;
            // For example, a bounds top 1.0 above the anchor gives 1.3, inside the normal range of
            // 0.55 to 1.65. A top 2.0 above gives 2.3, which is capped to 1.65 unless in giant
            // form.
            return Mathf.Clamp(maxY - baseAnchorY + 0.3f, minTop, maxTop);
        }

        private Transform GetEnemyUnitRoot(GameObject enemyObj)
        {
            if (enemyObj == null) return null;
            // Searches parents, including inactive ones, for EnemyParent; without one, the topmost
            // transform is used.
            Component parentEnemy = enemyObj.GetComponentInParent<EnemyParent>(true);
            if (parentEnemy != null) return parentEnemy.transform;
            return enemyObj.transform.root;
        }

        // 实时检索玩家语音源，并将其移动到被附身怪物的上方
        private void SyncAllPlayersVoice()
        {
            // Scans every PhotonView in the scene each LateUpdate and only handles those on
            // objects tagged Player.
            PhotonView[] allViews = Object.FindObjectsOfType<PhotonView>();
            foreach (var view in allViews)
            {
                if (view == null || view.Owner == null || !view.gameObject.CompareTag("Player"))
                    continue;

                int actor = view.Owner.ActorNumber;
                AudioSource targetAS = null;

                AudioSource[] allAS = view.GetComponentsInChildren<AudioSource>(true);
                foreach (var asObj in allAS)
                {
                    // The view's own transform is excluded, so only child audio sources are ever
                    // moved.
                    if (asObj.transform == view.transform) continue; 

                    bool hasVoiceComp = false;
                    foreach (var comp in asObj.gameObject.GetComponents<Component>())
                    {
                        if (comp == null) continue;
                        string tn = comp.GetType().Name.ToLower();
                        // A source qualifies when one of its component type names, or its object
                        // name, contains one of these substrings; the first match wins.
                        if (tn.Contains("speaker") || tn.Contains("voice") || tn.Contains("chat") || tn.Contains("tts"))
                        {
                            hasVoiceComp = true;
                            break;
                        }
                    }

                    string goName = asObj.gameObject.name.ToLower();
                    if (hasVoiceComp || goName.Contains("voice") || goName.Contains("speaker") || goName.Contains("chat"))
                    {
                        targetAS = asObj;
                        break;
                    }
                }

                if (targetAS == null) continue;

                if (!OmniPossessionManager.OriginalVoiceLocalPos.ContainsKey(actor))
                {
                    // The local position is recorded only the first time an actor is seen, so
                    // every later restore returns to that first position.
                    OmniPossessionManager.OriginalVoiceLocalPos[actor] = targetAS.transform.localPosition;
                }

                // A non-null value other than -1 is read as a PhotonView id. If that view exists,
                // the voice is placed 1.5 units above it every frame.
                object val = view.Owner.CustomProperties["OmniPossess"];
                if (val != null && (int)val != -1)
                {
                    int targetViewID = (int)val;
                    PhotonView enemyView = PhotonView.Find(targetViewID);
                    if (enemyView != null)
                    {
                        targetAS.transform.position = enemyView.transform.position + Vector3.up * 1.5f;
                        continue;
                    }
                }

                // Otherwise the voice returns to its recorded local position, which also undoes
                // the move after possession ends.
                if (OmniPossessionManager.OriginalVoiceLocalPos.ContainsKey(actor))
                {
                    targetAS.transform.localPosition = OmniPossessionManager.OriginalVoiceLocalPos[actor];
                }
            }
        }
    }
}
