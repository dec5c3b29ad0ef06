/*
 * Computes rectangles for a desktop. File slots fill columns on the left, and a widget column on
 * the right stacks the task, clock and weather slots from top to bottom. Plan returns Files in the
 * same order as the folded flags, and each slot carries its own folded and visible flags. Valid
 * checks that a set of rectangles stays inside an area without overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Norvetra {
    public class LayoutSlot {
        public Rect Bounds;
        public bool Folded;
        public bool Visible=true;
    }

    public class DesktopLayout {
        public LayoutSlot Clock,Weather,Tasks;
        public List<LayoutSlot> Files=new List<LayoutSlot>();
    }

    public static class LayoutPlanner {
        public static DesktopLayout Plan(Rect area,bool[] folded,bool analog) {
            var result=new DesktopLayout();
            // The widget column is 24% of the area width, clamped to 320..380. For a 1920-wide
            // area, 460.8 clamps to 380, so widgets start at 1920-16-380=1524 and files must end
            // by 1508.
            double width=Math.Min(380,Math.Max(320,area.Width*.24));
            double widgetX=area.Right-16-width;
            double leftReserve=area.Left+Math.Min(104,area.Width*.1);
            double fileRight=widgetX-16;
            double availableWidth=fileRight-leftReserve;
            // Two columns are used for more than eight files when width permits.
            int columns=folded.Length>8 && availableWidth>=260*2+12 ?2:1;
            // Cells are 260..350 wide. With 1404 available and two columns, (1404-12)/2=696 is
            // capped at 350.
            double cellWidth=Math.Max(260,Math.Min(350,(availableWidth-12*(columns-1))/columns));
            int rows=(folded.Length+columns-1)/columns;
            double available=area.Height-32;
            // Only the first row gets full height, and each later row reserves 78. For example,
            // 1048 available with 5 rows gives 1048-18-312=718, capped at 360. Any result under
            // 150 folds every file to 66.
            double cellHeight=Math.Max(110,Math.Min(360,available-18-(rows-1)*78));
            double y=area.Top+16+18;
            for(int row=0;row<rows;row++) {
                double rowHeight=0;
                for(int column=0;column<columns;column++) {
                    var index=row*columns+column;
                    if(index>=folded.Length)break;
                    bool fold=folded[index]||row>0||cellHeight<150;
                    double h=fold?66:cellHeight;
                    var item=new LayoutSlot {
                        Bounds=new Rect(leftReserve+column*(cellWidth+12),y,cellWidth,h),
                        Folded=fold,
                        Visible=y+h<=area.Bottom-16
                    };
                    result.Files.Add(item);rowHeight=Math.Max(rowHeight,h);
                }
                y+=rowHeight;
            }
            double clockHeight=analog?280:210,gap=12;
            bool weatherFolded=available<900;
            double weatherMinimum=weatherFolded?66:238;
            // Tasks gets what is left after the clock, the weather slot and two gaps, at most 400.
            // With 1048 available and a digital clock, 576 caps at 400. Anything below 140 folds
            // Tasks to 66.
            double taskHeight=Math.Min(400,available-clockHeight-weatherMinimum-gap*2);
            bool taskFolded=taskHeight<140;
            if(taskFolded)taskHeight=66;
            result.Tasks=new LayoutSlot { Bounds=new Rect(widgetX,area.Top+16,width,taskHeight),Folded=taskFolded };
            result.Clock=new LayoutSlot { Bounds=new Rect(widgetX,result.Tasks.Bounds.Bottom+gap,width,clockHeight) };
            result.Weather=new LayoutSlot { Bounds=new Rect(widgetX,result.Clock.Bounds.Bottom+gap,width,weatherMinimum),
                Folded=weatherFolded };
            foreach(var widget in new[]{result.Clock,result.Weather,result.Tasks})
                widget.Visible=area.Contains(widget.Bounds);
            return result;
        }

        public static bool Valid(Rect area,IEnumerable<Rect> rectangles){
            var list=rectangles.ToList();
            for(int i=0;i<list.Count;i++) {
                if(!area.Contains(list[i]))return false;
                // Two rectangles count as overlapping only when they intersect by more than half a
                // pixel on both axes, so shared edges pass. An empty list is valid.
                for(int j=i+1;j<list.Count;j++)
                    if(list[i].Left<list[j].Right-.5 && list[i].Right>list[j].Left+.5 &&
                       list[i].Top<list[j].Bottom-.5 && list[i].Bottom>list[j].Top+.5)return false;
            }
            return true;
        }
    }
}
