/*
 * Lays out the DeleteUI form for a display language named by a culture string. It assigns
 * hard-coded Size and Location values to the two panels and to the labels, inputs, check boxes and
 * buttons inside them. One of eight named branches is chosen by exact string match, with a
 * fallback for every other value. Only geometry changes: text, fonts and visibility are left as
 * they are, and coordinates are relative to each control's parent container.
 */
using System;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;
using System.Data.SqlTypes;

namespace FenneFen
{
    public partial class DeleteUI : System.Windows.Forms.Form
    {
        //Purpose : To localize controls of UI 
        #region LoadMLControls
        private void LoadMLControls(string culture)
        {
            // Any exception from a property setter is caught below and dropped, for example a null
            // control field when this runs before the controls exist. Assignments made before the
            // failing one stay applied, the rest of the branch is skipped, and the caller gets no
            // signal.
            try
            {
                // Matching is ordinal and case-sensitive on the whole string, so "english us" or
                // "Spanish" match no case and fall to default. A null culture also goes to default
                // without throwing. Switching language overwrites the previous layout, apart from
                // lblFiles' width in the French branch.
                switch (culture)
                {
                    // Reference layout: the default branch repeats these exact values, so a change
                    // here that should also apply to unrecognised cultures has to be copied there
                    // as well.
                    case "English US":
                        // The panels sit side by side. pnl1 ends at 2 + 306 = 308 and pnl2 starts
                        // at 310, a 2 px gap, and pnl2 reaches 310 + 732 = 1042. Heights 138 and
                        // 132 are the same in every branch; only pnl1's width and pnl2's X and
                        // width trade off against each other.
                        pnl1.Size = new System.Drawing.Size(306, 138);
                        pnl1.Location = new System.Drawing.Point(2, 3);
                        pnl2.Size = new System.Drawing.Size(732, 132);
                        pnl2.Location = new System.Drawing.Point(310, 5);
                        // Each label's X plus its width ends at about 102 (30 + 72, 29 + 73, 1 +
                        // 101, 23 + 79), so captions are right-aligned just before the input
                        // column at X = 105. The 196 px inputs end at 301, and the rows step down
                        // 27 px from Y = 3 to Y = 111.
                        lblSearch.Size = new System.Drawing.Size(72, 15);
                        lblSearch.Location = new System.Drawing.Point(30, 7);
                        txtSearchString.Size = new System.Drawing.Size(196, 23);
                        txtSearchString.Location = new System.Drawing.Point(105, 3);
                        lblbackupset.Size = new System.Drawing.Size(73, 15);
                        lblbackupset.Location = new System.Drawing.Point(29, 33);
                        cmbBackupset.Size = new System.Drawing.Size(196, 23);
                        cmbBackupset.Location = new System.Drawing.Point(105, 30);
                        lblDeleteLocation.Size = new System.Drawing.Size(101, 15);
                        lblDeleteLocation.Location = new System.Drawing.Point(1, 60);
                        cmbDeleteLocation.Size = new System.Drawing.Size(196, 23);
                        cmbDeleteLocation.Location = new System.Drawing.Point(105, 57);
                        lblDate.Size = new System.Drawing.Size(79, 15);
                        lblDate.Location = new System.Drawing.Point(23, 88);
                        cmbDate.Size = new System.Drawing.Size(196, 23);
                        cmbDate.Location = new System.Drawing.Point(105, 84);
                        lblDtFrom.Size = new System.Drawing.Size(72, 15);
                        lblDtFrom.Location = new System.Drawing.Point(29, 114);
                        // The date range row shares the input column: dtpFrom spans 105 to 192,
                        // the short lblDtTo 195 to 214, and dtpTo 215 to 301, so the pair ends
                        // flush with the combo boxes above.
                        dtpFrom.Size = new System.Drawing.Size(87, 23);
                        dtpFrom.Location = new System.Drawing.Point(105, 111);
                        lblDtTo.Size = new System.Drawing.Size(19, 15);
                        lblDtTo.Location = new System.Drawing.Point(195, 115);
                        dtpTo.Size = new System.Drawing.Size(86, 23);
                        dtpTo.Location = new System.Drawing.Point(215, 111);
                        // The two check boxes stack at X = 7 on Y = 4 and 30. cbRestoretoOG shares
                        // the first row and starts at 178, just past chkLatest's right edge at 7 +
                        // 167 = 174.
                        chkLatest.Size = new System.Drawing.Size(167, 19);
                        chkLatest.Location = new System.Drawing.Point(7, 4);
                        chkExceptLatest.Size = new System.Drawing.Size(178, 19);
                        chkExceptLatest.Location = new System.Drawing.Point(7, 30);
                        cbRestoretoOG.Size = new System.Drawing.Size(175, 19);
                        cbRestoretoOG.Location = new System.Drawing.Point(178, 5);
                        // Both location captions end at 149 (43 + 106 and 21 + 128), 6 px before
                        // their text boxes at X = 155, which are placed further down on Y = 27 and
                        // 54.
                        lblRestoreLocation.Size = new System.Drawing.Size(106, 15);
                        lblRestoreLocation.Location = new System.Drawing.Point(43, 27);
                        lblHaveDiskLocation.Size = new System.Drawing.Size(128, 15);
                        lblHaveDiskLocation.Location = new System.Drawing.Point(21, 54);
                        // btnAdd starts 106 px after btnSearch (158 to 264) and ends at 264 + 84 =
                        // 348, exactly where the 190 px btnDelete below ends (158 + 190). The 106
                        // px offset, the shared left edge of btnSearch and btnDelete, and the
                        // shared right edge hold in every branch.
                        btnSearch.Size = new System.Drawing.Size(100, 24);
                        btnSearch.Location = new System.Drawing.Point(158, 77);
                        btnAdd.Size = new System.Drawing.Size(84, 24);
                        btnAdd.Location = new System.Drawing.Point(264, 78);
                        btnDelete.Size = new System.Drawing.Size(190, 24);
                        btnDelete.Location = new System.Drawing.Point(158, 104);
                        // Counter column at X = 615, with rows on Y = 6, 31, 59 and 86. Only
                        // lblFiles and lblSize get a width; lblFilesSelected and lblBytesSelected
                        // are moved but keep their current size.
                        lblFiles.Size = new System.Drawing.Size(104, 18);
                        lblFiles.Location = new System.Drawing.Point(615, 6);
                        lblSize.Size = new System.Drawing.Size(90, 18);
                        lblSize.Location = new System.Drawing.Point(615, 59);
                        lblBytesSelected.Location = new System.Drawing.Point(615, 86);
                        lblFilesSelected.Location = new System.Drawing.Point(615, 31);
                        // The text boxes only move and keep their width. Their buttons sit 176 px
                        // to the right (155 + 176 = 331) on Y = 24 and 49, a few pixels above the
                        // boxes.
                        txtHaveDiskLocation.Location = new System.Drawing.Point(155, 54);
                        txtRestoreLocation.Location = new System.Drawing.Point(155, 27);
                        btnChangeLocation.Location = new System.Drawing.Point(331, 24);
                        btnHDBrowse.Location = new System.Drawing.Point(331, 49);
                        break;
                    // pnl1 grows to 377 and pnl2 shrinks to 659, starting at 382 (2 + 377 + 3) and
                    // ending at 1041, one pixel short of the English right edge.
                    case "French (Canadian)":
                        pnl1.Size = new System.Drawing.Size(377, 138);
                        pnl1.Location = new System.Drawing.Point(2, 3);
                        pnl2.Size = new System.Drawing.Size(659, 132);
                        pnl2.Location = new System.Drawing.Point(382, 5);
                        // Every caption here ends at X = 172 (47 + 125, 58 + 114, 1 + 171, 52 +
                        // 120, 115 + 57). The input column moves to 178, so the 196 px inputs now
                        // end at 374.
                        lblSearch.Size = new System.Drawing.Size(125, 15);
                        lblSearch.Location = new System.Drawing.Point(47, 7);
                        txtSearchString.Size = new System.Drawing.Size(196, 23);
                        txtSearchString.Location = new System.Drawing.Point(178, 3);
                        lblbackupset.Size = new System.Drawing.Size(114, 15);
                        lblbackupset.Location = new System.Drawing.Point(58, 33);
                        cmbBackupset.Size = new System.Drawing.Size(196, 23);
                        cmbBackupset.Location = new System.Drawing.Point(178, 30);
                        lblDeleteLocation.Size = new System.Drawing.Size(171, 15);
                        lblDeleteLocation.Location = new System.Drawing.Point(1, 60);
                        cmbDeleteLocation.Size = new System.Drawing.Size(196, 23);
                        cmbDeleteLocation.Location = new System.Drawing.Point(178, 57);
                        lblDate.Size = new System.Drawing.Size(120, 15);
                        lblDate.Location = new System.Drawing.Point(52, 88);
                        cmbDate.Size = new System.Drawing.Size(196, 23);
                        cmbDate.Location = new System.Drawing.Point(178, 84);
                        // The date row keeps the English widths shifted right by 73: dtpFrom 178
                        // to 265, lblDtTo at 268, dtpTo 288 to 374.
                        lblDtFrom.Size = new System.Drawing.Size(57, 15);
                        lblDtFrom.Location = new System.Drawing.Point(115, 114);
                        dtpFrom.Size = new System.Drawing.Size(87, 23);
                        dtpFrom.Location = new System.Drawing.Point(178, 111);
                        lblDtTo.Size = new System.Drawing.Size(19, 15);
                        lblDtTo.Location = new System.Drawing.Point(268, 115);
                        dtpTo.Size = new System.Drawing.Size(86, 23);
                        dtpTo.Location = new System.Drawing.Point(288, 111);
                        // Longer check box captions: chkLatest now ends at 7 + 224 = 231, so
                        // cbRestoretoOG moves to 236.
                        chkLatest.Size = new System.Drawing.Size(224, 19);
                        chkLatest.Location = new System.Drawing.Point(7, 4);
                        chkExceptLatest.Size = new System.Drawing.Size(236, 19);
                        chkExceptLatest.Location = new System.Drawing.Point(7, 30);
                        cbRestoretoOG.Size = new System.Drawing.Size(225, 19);
                        cbRestoretoOG.Location = new System.Drawing.Point(236, 5);
                        // Location captions end at 178 (25 + 153, 21 + 157), with the text boxes
                        // at 179. Here the browse buttons are 181 px right of the boxes (179 to
                        // 360) rather than the 176 used by the other branches.
                        lblRestoreLocation.Size = new System.Drawing.Size(153, 15);
                        lblRestoreLocation.Location = new System.Drawing.Point(25, 27);
                        lblHaveDiskLocation.Size = new System.Drawing.Size(157, 15);
                        lblHaveDiskLocation.Location = new System.Drawing.Point(21, 54);
                        // Buttons move left of English to 140. btnAdd at 246 and btnDelete still
                        // end together at 330.
                        btnSearch.Size = new System.Drawing.Size(100, 24);
                        btnSearch.Location = new System.Drawing.Point(140, 77);
                        btnAdd.Size = new System.Drawing.Size(84, 24);
                        btnAdd.Location = new System.Drawing.Point(246, 78);
                        btnDelete.Size = new System.Drawing.Size(190, 24);
                        btnDelete.Location = new System.Drawing.Point(140, 104);
                        // lblFiles is only moved in this branch, so it keeps whatever width it had
                        // before the call, e.g. 143 after a German layout. The top two counters
                        // also sit lower than elsewhere, at Y = 18 and 38 instead of 6 and 31,
                        // while the bottom two keep 59 and 86.
                        lblFiles.Location = new System.Drawing.Point(508, 18);
                        lblSize.Size = new System.Drawing.Size(125, 18);
                        lblSize.Location = new System.Drawing.Point(508, 59);
                        lblBytesSelected.Location = new System.Drawing.Point(508, 86);
                        lblFilesSelected.Location = new System.Drawing.Point(508, 38);
                        txtHaveDiskLocation.Location = new System.Drawing.Point(179, 54);
                        txtRestoreLocation.Location = new System.Drawing.Point(179, 27);
                        btnChangeLocation.Location = new System.Drawing.Point(360, 24);
                        btnHDBrowse.Location = new System.Drawing.Point(360, 49);
                        break;

                    // Keeps the English panel split (306 and 732 at X = 310) and the input column
                    // at 105, but each German caption ends at 101 (17 + 84, 8 + 93, 12 + 89, 14 +
                    // 87, 13 + 88), one pixel left of English.
                    case "German":
                        pnl1.Size = new System.Drawing.Size(306, 138);
                        pnl1.Location = new System.Drawing.Point(2, 3);
                        pnl2.Size = new System.Drawing.Size(732, 132);
                        pnl2.Location = new System.Drawing.Point(310, 5);
                        lblSearch.Size = new System.Drawing.Size(84, 15);
                        lblSearch.Location = new System.Drawing.Point(17, 7);
                        txtSearchString.Size = new System.Drawing.Size(196, 23);
                        txtSearchString.Location = new System.Drawing.Point(105, 3);
                        lblbackupset.Size = new System.Drawing.Size(93, 15);
                        lblbackupset.Location = new System.Drawing.Point(8, 33);
                        cmbBackupset.Size = new System.Drawing.Size(196, 23);
                        cmbBackupset.Location = new System.Drawing.Point(105, 30);
                        lblDeleteLocation.Size = new System.Drawing.Size(89, 15);
                        lblDeleteLocation.Location = new System.Drawing.Point(12, 60);
                        cmbDeleteLocation.Size = new System.Drawing.Size(196, 23);
                        cmbDeleteLocation.Location = new System.Drawing.Point(105, 57);
                        lblDate.Size = new System.Drawing.Size(87, 15);
                        lblDate.Location = new System.Drawing.Point(14, 88);
                        cmbDate.Size = new System.Drawing.Size(196, 23);
                        cmbDate.Location = new System.Drawing.Point(105, 84);
                        lblDtFrom.Size = new System.Drawing.Size(88, 15);
                        lblDtFrom.Location = new System.Drawing.Point(13, 114);
                        dtpFrom.Size = new System.Drawing.Size(87, 23);
                        dtpFrom.Location = new System.Drawing.Point(105, 111);
                        // lblDtTo is 1 px wider (20) and starts at 194, so it still ends at 214,
                        // just before dtpTo at 215.
                        lblDtTo.Size = new System.Drawing.Size(20, 15);
                        lblDtTo.Location = new System.Drawing.Point(194, 115);
                        dtpTo.Size = new System.Drawing.Size(86, 23);
                        dtpTo.Location = new System.Drawing.Point(215, 111);
                        // Check box captions are shorter than in English, but cbRestoretoOG is
                        // much wider: it starts at 158 and runs to 158 + 294 = 452.
                        chkLatest.Size = new System.Drawing.Size(148, 19);
                        chkLatest.Location = new System.Drawing.Point(7, 4);
                        chkExceptLatest.Size = new System.Drawing.Size(159, 19);
                        chkExceptLatest.Location = new System.Drawing.Point(7, 30);
                        cbRestoretoOG.Size = new System.Drawing.Size(294, 19);
                        cbRestoretoOG.Location = new System.Drawing.Point(158, 5);
                        // Location captions end at 219 (43 + 176, 73 + 146). The text boxes follow
                        // at 225, and the browse buttons sit 176 px further at 401.
                        lblRestoreLocation.Size = new System.Drawing.Size(176, 15);
                        lblRestoreLocation.Location = new System.Drawing.Point(43, 27);
                        lblHaveDiskLocation.Size = new System.Drawing.Size(146, 15);
                        lblHaveDiskLocation.Location = new System.Drawing.Point(73, 54);
                        // Buttons shift 70 px right of English (158 to 228), giving btnAdd 334 and
                        // a shared right edge of 418.
                        btnSearch.Size = new System.Drawing.Size(100, 24);
                        btnSearch.Location = new System.Drawing.Point(228, 77);
                        btnAdd.Size = new System.Drawing.Size(84, 24);
                        btnAdd.Location = new System.Drawing.Point(334, 78);
                        btnDelete.Size = new System.Drawing.Size(190, 24);
                        btnDelete.Location = new System.Drawing.Point(228, 104);
                        // Counters move left to X = 583, with wider captions than English (143 and
                        // 131).
                        lblFiles.Size = new System.Drawing.Size(143, 18);
                        lblFiles.Location = new System.Drawing.Point(583, 6);
                        lblSize.Size = new System.Drawing.Size(131, 18);
                        lblSize.Location = new System.Drawing.Point(583, 59);
                        lblBytesSelected.Location = new System.Drawing.Point(583, 86);
                        lblFilesSelected.Location = new System.Drawing.Point(583, 31);
                        txtHaveDiskLocation.Location = new System.Drawing.Point(225, 54);
                        txtRestoreLocation.Location = new System.Drawing.Point(225, 27);
                        btnChangeLocation.Location = new System.Drawing.Point(401, 24);
                        btnHDBrowse.Location = new System.Drawing.Point(401, 49);
                        break;
                    // pnl1 widens to 419, and pnl2 (617 wide) starts at 424 and ends at 1041.
                    // Inputs widen to 245 px, the widest of any branch, at column X = 171, so they
                    // end at 416.
                    case "Hungarian":
                        pnl1.Size = new System.Drawing.Size(419, 138);
                        pnl1.Location = new System.Drawing.Point(2, 3);
                        pnl2.Size = new System.Drawing.Size(617, 132);
                        pnl2.Location = new System.Drawing.Point(424, 5);
                        // Captions end at 165 (81 + 84, 8 + 157, 23 + 142, 72 + 93, 92 + 73), 6 px
                        // before the input column.
                        lblSearch.Size = new System.Drawing.Size(84, 15);
                        lblSearch.Location = new System.Drawing.Point(81, 7);
                        txtSearchString.Size = new System.Drawing.Size(245, 23);
                        txtSearchString.Location = new System.Drawing.Point(171, 3);
                        lblbackupset.Size = new System.Drawing.Size(157, 15);
                        lblbackupset.Location = new System.Drawing.Point(8, 33);
                        cmbBackupset.Size = new System.Drawing.Size(245, 23);
                        cmbBackupset.Location = new System.Drawing.Point(171, 30);
                        lblDeleteLocation.Size = new System.Drawing.Size(142, 15);
                        lblDeleteLocation.Location = new System.Drawing.Point(23, 60);
                        cmbDeleteLocation.Size = new System.Drawing.Size(245, 23);
                        cmbDeleteLocation.Location = new System.Drawing.Point(171, 57);
                        lblDate.Size = new System.Drawing.Size(93, 15);
                        lblDate.Location = new System.Drawing.Point(72, 88);
                        cmbDate.Size = new System.Drawing.Size(245, 23);
                        cmbDate.Location = new System.Drawing.Point(171, 84);
                        // The 'to' caption needs 51 px here. dtpFrom ends at 171 + 87 = 258 and
                        // lblDtTo spans 262 to 313, so dtpTo is pushed to 330 and ends at 416,
                        // flush with the 245 px inputs.
                        lblDtFrom.Size = new System.Drawing.Size(73, 15);
                        lblDtFrom.Location = new System.Drawing.Point(92, 114);
                        dtpFrom.Size = new System.Drawing.Size(87, 23);
                        dtpFrom.Location = new System.Drawing.Point(171, 111);
                        lblDtTo.Size = new System.Drawing.Size(51, 15);
                        lblDtTo.Location = new System.Drawing.Point(262, 115);
                        dtpTo.Size = new System.Drawing.Size(86, 23);
                        dtpTo.Location = new System.Drawing.Point(330, 111);
                        // Check boxes start at X = 8 rather than 7. cbRestoretoOG begins at 161,
                        // past chkLatest's end at 152.
                        chkLatest.Size = new System.Drawing.Size(144, 19);
                        chkLatest.Location = new System.Drawing.Point(8, 4);
                        chkExceptLatest.Size = new System.Drawing.Size(155, 19);
                        chkExceptLatest.Location = new System.Drawing.Point(8, 30);
                        cbRestoretoOG.Size = new System.Drawing.Size(185, 19);
                        cbRestoretoOG.Location = new System.Drawing.Point(161, 5);
                        // Short location captions end at 115 (5 + 110, 17 + 98), which lets the
                        // text boxes move left to 121 and their buttons to 297.
                        lblRestoreLocation.Size = new System.Drawing.Size(110, 15);
                        lblRestoreLocation.Location = new System.Drawing.Point(5, 27);
                        lblHaveDiskLocation.Size = new System.Drawing.Size(98, 15);
                        lblHaveDiskLocation.Location = new System.Drawing.Point(17, 54);
                        // Buttons start at 124. btnAdd at 230 and btnDelete share the right edge
                        // 314.
                        btnSearch.Size = new System.Drawing.Size(100, 24);
                        btnSearch.Location = new System.Drawing.Point(124, 77);
                        btnAdd.Size = new System.Drawing.Size(84, 24);
                        btnAdd.Location = new System.Drawing.Point(230, 78);
                        btnDelete.Size = new System.Drawing.Size(190, 24);
                        btnDelete.Location = new System.Drawing.Point(124, 104);
                        // The counter column moves to X = 490, the leftmost of any branch, with
                        // lblFiles at 104 and lblSize at 94 px.
                        lblFiles.Size = new System.Drawing.Size(104, 18);
                        lblFiles.Location = new System.Drawing.Point(490, 6);
                        lblSize.Size = new System.Drawing.Size(94, 18);
                        lblSize.Location = new System.Drawing.Point(490, 59);
                        lblBytesSelected.Location = new System.Drawing.Point(490, 86);
                        lblFilesSelected.Location = new System.Drawing.Point(490, 31);
                        txtHaveDiskLocation.Location = new System.Drawing.Point(121, 54);
                        txtRestoreLocation.Location = new System.Drawing.Point(121, 27);
                        btnChangeLocation.Location = new System.Drawing.Point(297, 24);
                        btnHDBrowse.Location = new System.Drawing.Point(297, 49);
                        break;
                    // pnl1 is 333 wide and pnl2 starts at 338. Since 338 + 707 = 1045, pnl2 ends a
                    // few pixels past the English right edge of 1042.
                    case "Italian":
                        pnl1.Size = new System.Drawing.Size(333, 138);
                        pnl1.Location = new System.Drawing.Point(2, 3);
                        pnl2.Size = new System.Drawing.Size(707, 132);
                        pnl2.Location = new System.Drawing.Point(338, 5);
                        // Captions end at 124 (60 + 64, 38 + 86, 5 + 119, 23 + 101, 69 + 55), and
                        // the 202 px inputs at column 128 end at 330. lblDate sits at Y = 87 here
                        // instead of 88.
                        lblSearch.Size = new System.Drawing.Size(64, 15);
                        lblSearch.Location = new System.Drawing.Point(60, 7);
                        txtSearchString.Size = new System.Drawing.Size(202, 23);
                        txtSearchString.Location = new System.Drawing.Point(128, 3);
                        lblbackupset.Size = new System.Drawing.Size(86, 15);
                        lblbackupset.Location = new System.Drawing.Point(38, 33);
                        cmbBackupset.Size = new System.Drawing.Size(202, 23);
                        cmbBackupset.Location = new System.Drawing.Point(128, 30);
                        lblDeleteLocation.Size = new System.Drawing.Size(119, 15);
                        lblDeleteLocation.Location = new System.Drawing.Point(5, 60);
                        cmbDeleteLocation.Size = new System.Drawing.Size(202, 23);
                        cmbDeleteLocation.Location = new System.Drawing.Point(128, 57);
                        lblDate.Size = new System.Drawing.Size(101, 15);
                        lblDate.Location = new System.Drawing.Point(23, 87);
                        cmbDate.Size = new System.Drawing.Size(202, 23);
                        cmbDate.Location = new System.Drawing.Point(128, 84);
                        // Date row: dtpFrom 128 to 215, lblDtTo 216 to 242, dtpTo 244 to 330,
                        // again flush with the inputs above.
                        lblDtFrom.Size = new System.Drawing.Size(55, 15);
                        lblDtFrom.Location = new System.Drawing.Point(69, 114);
                        dtpFrom.Size = new System.Drawing.Size(87, 23);
                        dtpFrom.Location = new System.Drawing.Point(128, 111);
                        lblDtTo.Size = new System.Drawing.Size(26, 15);
                        lblDtTo.Location = new System.Drawing.Point(216, 115);
                        dtpTo.Size = new System.Drawing.Size(86, 23);
                        dtpTo.Location = new System.Drawing.Point(244, 111);
                        // chkLatest ends at 7 + 177 = 184, and cbRestoretoOG starts at 188.
                        chkLatest.Size = new System.Drawing.Size(177, 19);
                        chkLatest.Location = new System.Drawing.Point(7, 4);
                        chkExceptLatest.Size = new System.Drawing.Size(189, 19);
                        chkExceptLatest.Location = new System.Drawing.Point(7, 30);
                        cbRestoretoOG.Size = new System.Drawing.Size(210, 19);
                        cbRestoretoOG.Location = new System.Drawing.Point(188, 5);
                        // Location captions end at 182 (54 + 128, 28 + 154). The text boxes are at
                        // 188 and the buttons 176 px on at 364.
                        lblRestoreLocation.Size = new System.Drawing.Size(128, 15);
                        lblRestoreLocation.Location = new System.Drawing.Point(54, 27);
                        lblHaveDiskLocation.Size = new System.Drawing.Size(154, 15);
                        lblHaveDiskLocation.Location = new System.Drawing.Point(28, 54);
                        // Buttons at 191 and 297, with the shared right edge at 381.
                        btnSearch.Size = new System.Drawing.Size(100, 24);
                        btnSearch.Location = new System.Drawing.Point(191, 77);
                        btnAdd.Size = new System.Drawing.Size(84, 24);
                        btnAdd.Location = new System.Drawing.Point(297, 78);
                        btnDelete.Size = new System.Drawing.Size(190, 24);
                        btnDelete.Location = new System.Drawing.Point(191, 104);
                        // Counters at X = 541, with lblSize widened to 154.
                        lblFiles.Size = new System.Drawing.Size(102, 18);
                        lblFiles.Location = new System.Drawing.Point(541, 6);
                        lblSize.Size = new System.Drawing.Size(154, 18);
                        lblSize.Location = new System.Drawing.Point(541, 59);
                        lblBytesSelected.Location = new System.Drawing.Point(541, 86);
                        lblFilesSelected.Location = new System.Drawing.Point(541, 31);
                        txtHaveDiskLocation.Location = new System.Drawing.Point(188, 54);
                        txtRestoreLocation.Location = new System.Drawing.Point(188, 27);
                        btnChangeLocation.Location = new System.Drawing.Point(364, 24);
                        btnHDBrowse.Location = new System.Drawing.Point(364, 49);
                        break;
                    // pnl1 is 352 wide, and pnl2 starts at 357 and ends at 1045, like the Italian
                    // layout.
                    case "Portuguese":
                        pnl1.Size = new System.Drawing.Size(352, 138);
                        pnl1.Location = new System.Drawing.Point(2, 3);
                        pnl2.Size = new System.Drawing.Size(688, 132);
                        pnl2.Location = new System.Drawing.Point(357, 5);
                        // Captions end at 134 (22 + 112, 12 + 122, 35 + 99, 24 + 110, 35 + 99).
                        // The 209 px inputs at column 140 end at 349, and lblDate again uses Y =
                        // 87.
                        lblSearch.Size = new System.Drawing.Size(112, 15);
                        lblSearch.Location = new System.Drawing.Point(22, 7);
                        txtSearchString.Size = new System.Drawing.Size(209, 23);
                        txtSearchString.Location = new System.Drawing.Point(140, 3);
                        lblbackupset.Size = new System.Drawing.Size(122, 15);
                        lblbackupset.Location = new System.Drawing.Point(12, 33);
                        cmbBackupset.Size = new System.Drawing.Size(209, 23);
                        cmbBackupset.Location = new System.Drawing.Point(140, 30);
                        lblDeleteLocation.Size = new System.Drawing.Size(99, 15);
                        lblDeleteLocation.Location = new System.Drawing.Point(35, 60);
                        cmbDeleteLocation.Size = new System.Drawing.Size(209, 23);
                        cmbDeleteLocation.Location = new System.Drawing.Point(140, 57);
                        lblDate.Size = new System.Drawing.Size(110, 15);
                        lblDate.Location = new System.Drawing.Point(24, 87);
                        cmbDate.Size = new System.Drawing.Size(209, 23);
                        cmbDate.Location = new System.Drawing.Point(140, 84);
                        // lblDtTo is 31 px here, so dtpTo starts at 263 and ends at 349 with the
                        // other inputs.
                        lblDtFrom.Size = new System.Drawing.Size(99, 15);
                        lblDtFrom.Location = new System.Drawing.Point(35, 114);
                        dtpFrom.Size = new System.Drawing.Size(87, 23);
                        dtpFrom.Location = new System.Drawing.Point(140, 111);
                        lblDtTo.Size = new System.Drawing.Size(31, 15);
                        lblDtTo.Location = new System.Drawing.Point(228, 115);
                        dtpTo.Size = new System.Drawing.Size(86, 23);
                        dtpTo.Location = new System.Drawing.Point(263, 111);
                        // chkLatest ends at 7 + 188 = 195, and cbRestoretoOG starts at 199.
                        chkLatest.Size = new System.Drawing.Size(188, 19);
                        chkLatest.Location = new System.Drawing.Point(7, 4);
                        chkExceptLatest.Size = new System.Drawing.Size(199, 19);
                        chkExceptLatest.Location = new System.Drawing.Point(7, 30);
                        cbRestoretoOG.Size = new System.Drawing.Size(186, 19);
                        cbRestoretoOG.Location = new System.Drawing.Point(199, 5);
                        // Location captions end at 148 (54 + 94, 33 + 115), with the text boxes at
                        // 154 and the buttons at 330.
                        lblRestoreLocation.Size = new System.Drawing.Size(94, 15);
                        lblRestoreLocation.Location = new System.Drawing.Point(54, 27);
                        lblHaveDiskLocation.Size = new System.Drawing.Size(115, 15);
                        lblHaveDiskLocation.Location = new System.Drawing.Point(33, 54);
                        // Buttons at 157 and 263, with a shared right edge of 347.
                        btnSearch.Size = new System.Drawing.Size(100, 24);
                        btnSearch.Location = new System.Drawing.Point(157, 77);
                        btnAdd.Size = new System.Drawing.Size(84, 24);
                        btnAdd.Location = new System.Drawing.Point(263, 78);
                        btnDelete.Size = new System.Drawing.Size(190, 24);
                        btnDelete.Location = new System.Drawing.Point(157, 104);
                        // Counters at X = 529, with lblFiles at 154 and lblSize at 142.
                        lblFiles.Size = new System.Drawing.Size(154, 18);
                        lblFiles.Location = new System.Drawing.Point(529, 6);
                        lblSize.Size = new System.Drawing.Size(142, 18);
                        lblSize.Location = new System.Drawing.Point(529, 59);
                        lblBytesSelected.Location = new System.Drawing.Point(529, 86);
                        lblFilesSelected.Location = new System.Drawing.Point(529, 31);
                        txtHaveDiskLocation.Location = new System.Drawing.Point(154, 54);
                        txtRestoreLocation.Location = new System.Drawing.Point(154, 27);
                        btnChangeLocation.Location = new System.Drawing.Point(330, 24);
                        btnHDBrowse.Location = new System.Drawing.Point(330, 49);
                        break;
                    // pnl1 is 354 wide, and pnl2 runs from 359 to 359 + 683 = 1042.
                    case "Spanish (Spanish)":
                        pnl1.Size = new System.Drawing.Size(354, 138);
                        pnl1.Location = new System.Drawing.Point(2, 3);
                        pnl2.Size = new System.Drawing.Size(683, 132);
                        pnl2.Location = new System.Drawing.Point(359, 5);
                        // Captions end at 138 (47 + 91, 7 + 131, 6 + 132, 22 + 116, 76 + 62), and
                        // the 209 px inputs at column 142 end at 351. lblDtFrom is at Y = 115 here
                        // instead of 114.
                        lblSearch.Size = new System.Drawing.Size(91, 15);
                        lblSearch.Location = new System.Drawing.Point(47, 7);
                        txtSearchString.Size = new System.Drawing.Size(209, 23);
                        txtSearchString.Location = new System.Drawing.Point(142, 3);
                        lblbackupset.Size = new System.Drawing.Size(131, 15);
                        lblbackupset.Location = new System.Drawing.Point(7, 33);
                        cmbBackupset.Size = new System.Drawing.Size(209, 23);
                        cmbBackupset.Location = new System.Drawing.Point(142, 30);
                        lblDeleteLocation.Size = new System.Drawing.Size(132, 15);
                        lblDeleteLocation.Location = new System.Drawing.Point(6, 60);
                        cmbDeleteLocation.Size = new System.Drawing.Size(209, 23);
                        cmbDeleteLocation.Location = new System.Drawing.Point(142, 57);
                        lblDate.Size = new System.Drawing.Size(116, 15);
                        lblDate.Location = new System.Drawing.Point(22, 88);
                        cmbDate.Size = new System.Drawing.Size(209, 23);
                        cmbDate.Location = new System.Drawing.Point(142, 84);
                        lblDtFrom.Size = new System.Drawing.Size(62, 15);
                        lblDtFrom.Location = new System.Drawing.Point(76, 115);
                        dtpFrom.Size = new System.Drawing.Size(87, 23);
                        dtpFrom.Location = new System.Drawing.Point(142, 111);
                        // lblDtTo is only 15 px wide (244 to 259), leaving a gap before dtpTo at
                        // 265, which ends at 351 with the inputs.
                        lblDtTo.Size = new System.Drawing.Size(15, 15);
                        lblDtTo.Location = new System.Drawing.Point(244, 115);
                        dtpTo.Size = new System.Drawing.Size(86, 23);
                        dtpTo.Location = new System.Drawing.Point(265, 111);
                        // chkLatest is at X = 8 but chkExceptLatest is at 6, so the two check
                        // boxes are not left-aligned in this branch. cbRestoretoOG at 192 clears
                        // chkLatest's end at 186.
                        chkLatest.Size = new System.Drawing.Size(178, 19);
                        chkLatest.Location = new System.Drawing.Point(8, 4);
                        chkExceptLatest.Size = new System.Drawing.Size(189, 19);
                        chkExceptLatest.Location = new System.Drawing.Point(6, 30);
                        cbRestoretoOG.Size = new System.Drawing.Size(184, 19);
                        cbRestoretoOG.Location = new System.Drawing.Point(192, 5);
                        // Captions end at 179 (59 + 120, 5 + 174), leaving a 10 px gap to the text
                        // boxes at 189; the buttons are at 365.
                        lblRestoreLocation.Size = new System.Drawing.Size(120, 15);
                        lblRestoreLocation.Location = new System.Drawing.Point(59, 27);
                        lblHaveDiskLocation.Size = new System.Drawing.Size(174, 15);
                        lblHaveDiskLocation.Location = new System.Drawing.Point(5, 54);
                        // Buttons at 129 and 235, with a shared right edge of 319.
                        btnSearch.Size = new System.Drawing.Size(100, 24);
                        btnSearch.Location = new System.Drawing.Point(129, 77);
                        btnAdd.Size = new System.Drawing.Size(84, 24);
                        btnAdd.Location = new System.Drawing.Point(235, 78);
                        btnDelete.Size = new System.Drawing.Size(190, 24);
                        btnDelete.Location = new System.Drawing.Point(129, 104);
                        // Counters at X = 506, with lblFiles the widest of any branch at 171.
                        lblFiles.Size = new System.Drawing.Size(171, 18);
                        lblFiles.Location = new System.Drawing.Point(506, 6);
                        lblSize.Size = new System.Drawing.Size(140, 18);
                        lblSize.Location = new System.Drawing.Point(506, 59);
                        lblBytesSelected.Location = new System.Drawing.Point(506, 86);
                        lblFilesSelected.Location = new System.Drawing.Point(506, 31);
                        txtHaveDiskLocation.Location = new System.Drawing.Point(189, 54);
                        txtRestoreLocation.Location = new System.Drawing.Point(189, 27);
                        btnChangeLocation.Location = new System.Drawing.Point(365, 24);
                        btnHDBrowse.Location = new System.Drawing.Point(365, 49);
                        break;
                    // pnl1 is 408 wide, and pnl2 runs from 413 to 413 + 629 = 1042.
                    case "Swedish":
                        pnl1.Size = new System.Drawing.Size(408, 138);
                        pnl1.Location = new System.Drawing.Point(2, 3);
                        pnl2.Size = new System.Drawing.Size(629, 132);
                        pnl2.Location = new System.Drawing.Point(413, 5);
                        // Captions all end at 192, which shows in the spread of their X values:
                        // the 43 px search caption starts at 149, while the 188 px backup set
                        // caption starts at 4. The inputs at 196 end at 405.
                        lblSearch.Size = new System.Drawing.Size(43, 15);
                        lblSearch.Location = new System.Drawing.Point(149, 7);
                        txtSearchString.Size = new System.Drawing.Size(209, 23);
                        txtSearchString.Location = new System.Drawing.Point(196, 3);
                        lblbackupset.Size = new System.Drawing.Size(188, 15);
                        lblbackupset.Location = new System.Drawing.Point(4, 33);
                        cmbBackupset.Size = new System.Drawing.Size(209, 23);
                        cmbBackupset.Location = new System.Drawing.Point(196, 30);
                        lblDeleteLocation.Size = new System.Drawing.Size(150, 15);
                        lblDeleteLocation.Location = new System.Drawing.Point(42, 60);
                        cmbDeleteLocation.Size = new System.Drawing.Size(209, 23);
                        cmbDeleteLocation.Location = new System.Drawing.Point(196, 57);
                        lblDate.Size = new System.Drawing.Size(95, 15);
                        lblDate.Location = new System.Drawing.Point(97, 88);
                        cmbDate.Size = new System.Drawing.Size(209, 23);
                        cmbDate.Location = new System.Drawing.Point(196, 84);
                        // Date row: dtpFrom 196 to 283, lblDtTo 291 to 313, dtpTo 319 to 405.
                        lblDtFrom.Size = new System.Drawing.Size(76, 15);
                        lblDtFrom.Location = new System.Drawing.Point(116, 115);
                        dtpFrom.Size = new System.Drawing.Size(87, 23);
                        dtpFrom.Location = new System.Drawing.Point(196, 111);
                        lblDtTo.Size = new System.Drawing.Size(22, 15);
                        lblDtTo.Location = new System.Drawing.Point(291, 115);
                        dtpTo.Size = new System.Drawing.Size(86, 23);
                        dtpTo.Location = new System.Drawing.Point(319, 111);
                        // chkLatest ends at 8 + 188 = 196, and cbRestoretoOG starts at 202.
                        chkLatest.Size = new System.Drawing.Size(188, 19);
                        chkLatest.Location = new System.Drawing.Point(8, 4);
                        chkExceptLatest.Size = new System.Drawing.Size(199, 19);
                        chkExceptLatest.Location = new System.Drawing.Point(8, 30);
                        cbRestoretoOG.Size = new System.Drawing.Size(173, 19);
                        cbRestoretoOG.Location = new System.Drawing.Point(202, 5);
                        // Captions end at 120 (5 + 115, 20 + 100), with the text boxes at 135 and
                        // the buttons at 311.
                        lblRestoreLocation.Size = new System.Drawing.Size(115, 15);
                        lblRestoreLocation.Location = new System.Drawing.Point(5, 27);
                        lblHaveDiskLocation.Size = new System.Drawing.Size(100, 15);
                        lblHaveDiskLocation.Location = new System.Drawing.Point(20, 54);
                        // Buttons at 138 and 244, with a shared right edge of 328.
                        btnSearch.Size = new System.Drawing.Size(100, 24);
                        btnSearch.Location = new System.Drawing.Point(138, 77);
                        btnAdd.Size = new System.Drawing.Size(84, 24);
                        btnAdd.Location = new System.Drawing.Point(244, 78);
                        btnDelete.Size = new System.Drawing.Size(190, 24);
                        btnDelete.Location = new System.Drawing.Point(138, 104);
                        // Counters at X = 521, with the narrowest lblFiles and lblSize of any
                        // branch (83 and 81 px).
                        lblFiles.Size = new System.Drawing.Size(83, 18);
                        lblFiles.Location = new System.Drawing.Point(521, 6);
                        lblSize.Size = new System.Drawing.Size(81, 18);
                        lblSize.Location = new System.Drawing.Point(521, 59);
                        lblBytesSelected.Location = new System.Drawing.Point(521, 86);
                        lblFilesSelected.Location = new System.Drawing.Point(521, 31);
                        txtHaveDiskLocation.Location = new System.Drawing.Point(135, 54);
                        txtRestoreLocation.Location = new System.Drawing.Point(135, 27);
                        btnChangeLocation.Location = new System.Drawing.Point(311, 24);
                        btnHDBrowse.Location = new System.Drawing.Point(311, 49);
                        break;
                    // Any other value, including null, lands here. Every assignment equals the
                    // English US branch, so an unlisted language gets the English layout rather
                    // than keeping the previous one.
                    default:
                        // Same panel split as English: pnl1 ends at 2 + 306 = 308, and pnl2 runs
                        // from 310 to 1042.
                        pnl1.Size = new System.Drawing.Size(306, 138);
                        pnl1.Location = new System.Drawing.Point(2, 3);
                        pnl2.Size = new System.Drawing.Size(732, 132);
                        pnl2.Location = new System.Drawing.Point(310, 5);
                        // Captions end near 102 before the input column at 105, and the 196 px
                        // inputs end at 301, as in English.
                        lblSearch.Size = new System.Drawing.Size(72, 15);
                        lblSearch.Location = new System.Drawing.Point(30, 7);
                        txtSearchString.Size = new System.Drawing.Size(196, 23);
                        txtSearchString.Location = new System.Drawing.Point(105, 3);
                        lblbackupset.Size = new System.Drawing.Size(73, 15);
                        lblbackupset.Location = new System.Drawing.Point(29, 33);
                        cmbBackupset.Size = new System.Drawing.Size(196, 23);
                        cmbBackupset.Location = new System.Drawing.Point(105, 30);
                        lblDeleteLocation.Size = new System.Drawing.Size(101, 15);
                        lblDeleteLocation.Location = new System.Drawing.Point(1, 60);
                        cmbDeleteLocation.Size = new System.Drawing.Size(196, 23);
                        cmbDeleteLocation.Location = new System.Drawing.Point(105, 57);
                        lblDate.Size = new System.Drawing.Size(79, 15);
                        lblDate.Location = new System.Drawing.Point(23, 88);
                        cmbDate.Size = new System.Drawing.Size(196, 23);
                        cmbDate.Location = new System.Drawing.Point(105, 84);
                        lblDtFrom.Size = new System.Drawing.Size(72, 15);
                        lblDtFrom.Location = new System.Drawing.Point(29, 114);
                        dtpFrom.Size = new System.Drawing.Size(87, 23);
                        dtpFrom.Location = new System.Drawing.Point(105, 111);
                        lblDtTo.Size = new System.Drawing.Size(19, 15);
                        lblDtTo.Location = new System.Drawing.Point(195, 115);
                        dtpTo.Size = new System.Drawing.Size(86, 23);
                        dtpTo.Location = new System.Drawing.Point(215, 111);
                        chkLatest.Size = new System.Drawing.Size(167, 19);
                        chkLatest.Location = new System.Drawing.Point(7, 4);
                        chkExceptLatest.Size = new System.Drawing.Size(178, 19);
                        chkExceptLatest.Location = new System.Drawing.Point(7, 30);
                        cbRestoretoOG.Size = new System.Drawing.Size(175, 19);
                        cbRestoretoOG.Location = new System.Drawing.Point(178, 5);
                        lblRestoreLocation.Size = new System.Drawing.Size(106, 15);
                        lblRestoreLocation.Location = new System.Drawing.Point(43, 27);
                        lblHaveDiskLocation.Size = new System.Drawing.Size(128, 15);
                        lblHaveDiskLocation.Location = new System.Drawing.Point(21, 54);
                        // btnAdd again starts 106 px after btnSearch, and btnDelete shares both
                        // outer edges, 158 and 348.
                        btnSearch.Size = new System.Drawing.Size(100, 24);
                        btnSearch.Location = new System.Drawing.Point(158, 77);
                        btnAdd.Size = new System.Drawing.Size(84, 24);
                        btnAdd.Location = new System.Drawing.Point(264, 78);
                        btnDelete.Size = new System.Drawing.Size(190, 24);
                        btnDelete.Location = new System.Drawing.Point(158, 104);
                        // Counter column at X = 615, where only lblFiles and lblSize are given a
                        // width.
                        lblFiles.Size = new System.Drawing.Size(104, 18);
                        lblFiles.Location = new System.Drawing.Point(615, 6);
                        lblSize.Size = new System.Drawing.Size(90, 18);
                        lblSize.Location = new System.Drawing.Point(615, 59);
                        lblBytesSelected.Location = new System.Drawing.Point(615, 86);
                        lblFilesSelected.Location = new System.Drawing.Point(615, 31);
                        txtHaveDiskLocation.Location = new System.Drawing.Point(155, 54);
                        txtRestoreLocation.Location = new System.Drawing.Point(155, 27);
                        btnChangeLocation.Location = new System.Drawing.Point(331, 24);
                        btnHDBrowse.Location = new System.Drawing.Point(331, 49);
                        break;
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion
    }
}
