/*
 * For each entity marked with InterruptFlag, every random selector whose parent task is still
 * Running gets its active child checked, and if that child has stopped running, the active
 * position moves to the first child in the selector's slice of the order buffer that is Running.
 * The selector buffer entry is rewritten in place, and nothing else changes.
 */
using Opsive.BehaviorDesigner.Runtime.Components;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;

namespace Opsive.BehaviorDesigner.Runtime.Tasks.Composites
{
    [DisableAutoCreation]
    [BurstCompile]
    public partial struct RandomSelectorInterruptSystem : ISystem, ISystemCompilerGenerated
    {
        // 在每次 System 更新時被呼叫，完成所有中斷處理的邏輯
        [BurstCompile]
        private void OnUpdate(ref SystemState state)
        {
            // 掃描每個「中斷標記」
            foreach (var (tasks, selectorList, orderList) in SystemAPI.Query<
                     DynamicBuffer<TaskComponent>,
                     DynamicBuffer<RandomSelectorComponent>,
                     DynamicBuffer<RandomSelectorTaskOrderComponent>>()
                     .WithAll<InterruptFlag>())
            {
                for (int i = 0; i < selectorList.Length; i++)
                {
                    var sel = selectorList[i];  // 該隨機選擇器的結構資料
                    var parentTask = tasks[sel.Index];
                    // endIndex is exclusive: with start 4 and length 3 the slice covers order
                    // entries 4, 5 and 6, so endIndex 7 must not exceed the order buffer length.
                    int endIndex = sel.TaskOrderStartIndex + sel.TaskOrderLength;

                    // 1) 基本檢查
                    if (sel.TaskOrderStartIndex < 0 ||
                        sel.TaskOrderLength == 0 ||
                        endIndex > orderList.Length ||
                        sel.ActiveRelativeChildIndex >= sel.TaskOrderLength)
                    {
                        // Skipping malformed slices keeps every order-buffer read below in range.
                        continue;
                    }

                    // 如果這個 RandomSelector 的父任務不是 Running，就略過
                    if (parentTask.Status != TaskStatus.Running)
                        continue;

                    // 2) 檢查當前活動子節點是否已不是 Running => 需要換子節點
                    var csStruct = sel;
                    // ActiveRelativeChildIndex counts from the slice start, and the stored
                    // TaskIndex then indexes the task buffer.
                    ushort activeChildTaskIndex = orderList[csStruct.TaskOrderStartIndex + csStruct.ActiveRelativeChildIndex].TaskIndex;
                    var activeChildTask = tasks[activeChildTaskIndex];

                    if (activeChildTask.Status != TaskStatus.Running)
                    {
                        // (3) 依序挑選第一個狀態為 Running 的子任務 => 切換
                        ushort count = csStruct.TaskOrderLength;
                        // The scan goes in stored slice order from position 0, and if no child is
                        // Running the active index is left as it was.
                        for (ushort idx = 0; idx < count; idx++)
                        {
                            ushort childIndex = orderList[csStruct.TaskOrderStartIndex + idx].TaskIndex;
                            var childTask = tasks[childIndex];
                            if (childTask.Status == TaskStatus.Running)
                            {
                                csStruct.ActiveRelativeChildIndex = idx;
                                // csStruct is a value copy, so without this write-back the new
                                // index would be lost.
                                selectorList[i] = csStruct;  // 更新到資料
                                break;
                            }
                        }

                    }
                }
            }
        }
    } // struct RandomSelectorInterruptSystem
}
