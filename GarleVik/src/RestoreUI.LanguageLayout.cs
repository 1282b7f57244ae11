/*
 * Repositions and resizes the restore form's search, backup-selection, date-range,
 * restore-location and summary controls so that labels of different widths fit beside their inputs
 * for each supported interface language. LoadMLControls takes a language name, matches it against
 * a fixed set of strings and writes hard-coded pixel Size and Location values onto fields of the
 * partial RestoreUI form; a name that matches none of them gets the same geometry as "English US".
 * Within each language the left-hand labels end at about one shared x and the inputs start a few
 * pixels past it. The method assigns geometry only, no Text, and after the switch it resizes
 * btnRestore once more regardless of language.
 */
using Microsoft.VisualBasic;
using GarleVik;
using System;
using System.Data.Common;
using System.Drawing;
using System.Windows.Forms;

namespace GarleVik
{
    public partial class RestoreUI : System.Windows.Forms.Form
    {
        /// <summary>
        /// Win32 message number of WM_NCHITTEST, the message Windows sends to a window to ask which
        /// part of it lies under the cursor.
        /// </summary>
        private const int WM_NCHITTEST = 0x84;
        /// <summary>
        /// Hit-test result HTBOTTOMRIGHT: returned for WM_NCHITTEST, it makes Windows treat the
        /// point as the bottom-right sizing corner, so a drag there resizes the window.
        /// </summary>
        private const int HTBOTTOMRIGHT = 17;

        /// <summary>
        /// Controls placed by LoadMLControls. The internal buttons can be reached from other types
        /// in the same assembly, the rest only from within RestoreUI.
        /// </summary>
        internal Button btnRestore;
        private Label lblSearch;
        private Label lblDate;
        private DateTimePicker dtpFrom;
        /// <summary>
        /// lblFilesSelected and lblBytesSelected form the summary column with lblFiles and lblSize;
        /// every case sets these four to one shared x.
        /// </summary>
        private Label lblBytesSelected;
        /// <summary>
        /// lblDtFrom sits before dtpFrom and lblDtTo between dtpFrom and dtpTo, all on the y 111
        /// row.
        /// </summary>
        private Label lblDtFrom;
        private CheckBox chkLatest;
        private Label lblSize;
        private Label lblFiles;
        private Label lblbackupset;
        private Label lblDtTo;
        /// <summary>
        /// txtRestoreLocation is a Label, not a TextBox; each non-English case places it just right
        /// of lblRestoreLocation's right edge on row y 27.
        /// </summary>
        private Label txtRestoreLocation;
        private DateTimePicker dtpTo;
        private Label lblRestoreLocation;

        /// <summary>
        /// Also a Label; it sits on row y 54 beside lblHaveDiskLocation, with btnHDBrowse further
        /// right on the same band.
        /// </summary>
        private Label txtHaveDiskLocation;

        /// <summary>
        /// txtSearchString is the only TextBox here; in each case its x and width are shared by the
        /// three combo boxes below it, fixing the input column for that language.
        /// </summary>
        private TextBox txtSearchString;
        private Label lblHaveDiskLocation;
        internal Button btnSearch;
        internal Button btnAdd;
        private Label lblFilesSelected;
        internal Button btnChangeLocation;
        internal Button btnHDBrowse;
        /// <summary>
        /// cbRestoretoOG shares the checkbox row with chkLatest; each non-English case starts it a
        /// few pixels past chkLatest's right edge.
        /// </summary>
        private CheckBox cbRestoretoOG;
        private Label lblBackupLocation;




        /// <summary>
        /// Applies pixel geometry for one language name. C# string switch matching is exact and
        /// ordinal, so "english us" or a trailing space falls to default, and a null culture
        /// matches no case and also takes default. Each case sets only the controls it lists; a
        /// control a case omits keeps whatever Size and Location it already had, whether from the
        /// designer or from an earlier call with another language. btnRestore must be non-null
        /// because its final resize runs outside the try.
        /// </summary>
        private void LoadMLControls(string culture)
        {
            // Every switch assignment is inside this try. An exception from any of them stops the
            // rest of that case, is caught and discarded by the empty catch, and control continues
            // to the final btnRestore resize with the remaining controls left where they were.
            try
            {



                // All cases share one grid: inputs sit on rows y 3, 30, 57, 84 and 111, and each
                // label is placed 3 or 4 px lower so 15-px-tall text sits roughly centred on a
                // 23-px-tall control.
                switch (culture)
                {
                    // Labels end near x 102 and the input column runs from 105 to 301 (105 + 196).
                    // Example: lblSearch 30 + 72 = 102, lblbackupset 29 + 73 = 102,
                    // lblBackupLocation 1 + 101 = 102, lblDate 23 + 79 = 102.
                    case "English US":




                        lblSearch.Size = new System.Drawing.Size(72, 15);
                        lblSearch.Location = new System.Drawing.Point(30, 7);


                        // txtSearchString and the three combo boxes all get width 196 at x 105,
                        // and the date row below is fitted inside the same span.
                        txtSearchString.Size = new System.Drawing.Size(196, 23);
                        txtSearchString.Location = new System.Drawing.Point(105, 3);

                        lblbackupset.Size = new System.Drawing.Size(73, 15);

                        lblbackupset.Location = new System.Drawing.Point(29, 33);


                        cmbBackupset.Size = new System.Drawing.Size(196, 23);

                        cmbBackupset.Location = new System.Drawing.Point(105, 30);


                        lblBackupLocation.Size = new System.Drawing.Size(101, 15);

                        lblBackupLocation.Location = new System.Drawing.Point(1,60);


                        cmbBackupLocation.Size = new System.Drawing.Size(196, 23);

                        cmbBackupLocation.Location = new System.Drawing.Point(105, 57);

                        lblDate.Size = new System.Drawing.Size(79, 15);

                        lblDate.Location = new System.Drawing.Point(23, 88);


                        cmbDate.Size = new System.Drawing.Size(196, 23);

                        cmbDate.Location = new System.Drawing.Point(105, 84);


                        // The date row splits the 196-px column: lblDtFrom ends at 101, dtpFrom
                        // spans 105 to 192, lblDtTo 195 to 214 and dtpTo 215 to 301, so dtpTo ends
                        // flush with the combo boxes above.
                        lblDtFrom.Size = new System.Drawing.Size(72, 15);

                        lblDtFrom.Location = new System.Drawing.Point(29, 114);


                        dtpFrom.Size = new System.Drawing.Size(87, 23);

                        dtpFrom.Location = new System.Drawing.Point(105, 111);


                        lblDtTo.Size = new System.Drawing.Size(19, 15);

                        lblDtTo.Location = new System.Drawing.Point(195, 115);


                        dtpTo.Size = new System.Drawing.Size(86, 23);

                        dtpTo.Location = new System.Drawing.Point(215, 111);

                        // This case sets only Location for chkLatest, lblFiles and lblSize, and
                        // leaves cbRestoretoOG, the restore-location row, the path labels and the
                        // search, add and browse buttons untouched.
                        chkLatest.Location = new System.Drawing.Point(365, 11);


                        lblFiles.Location = new System.Drawing.Point(125, 0);

                        lblSize.Location = new System.Drawing.Point(139, 0);

                        // Both selection counters share x 1075, with lblFilesSelected at y 39
                        // above lblBytesSelected at y 70.
                        lblBytesSelected.Location = new System.Drawing.Point(1075, 70);

                        lblFilesSelected.Location = new System.Drawing.Point(1075, 39);

                        break;
                    // Longer labels push the input column to x 178. Every left label ends at 172
                    // (lblSearch 47 + 125, lblbackupset 58 + 114, lblBackupLocation 1 + 171,
                    // lblDate 52 + 120), leaving a 6-px gap. The column stays 196 wide, so it ends
                    // at 374.
                    case "French (Canadian)":




                        lblSearch.Size = new System.Drawing.Size(125, 15);
                        lblSearch.Location = new System.Drawing.Point(47, 7);

                        txtSearchString.Size = new System.Drawing.Size(196, 23);
                        txtSearchString.Location = new System.Drawing.Point(178, 3);

                        lblbackupset.Size = new System.Drawing.Size(114, 15);

                        lblbackupset.Location = new System.Drawing.Point(58, 33);


                        cmbBackupset.Size = new System.Drawing.Size(196, 23);

                        cmbBackupset.Location = new System.Drawing.Point(178, 30);

                        lblBackupLocation.Size = new System.Drawing.Size(171, 15);

                        lblBackupLocation.Location = new System.Drawing.Point(1,60);


                        cmbBackupLocation.Size = new System.Drawing.Size(196, 23);

                        cmbBackupLocation.Location = new System.Drawing.Point(178, 57);

                        lblDate.Size = new System.Drawing.Size(120, 15);
                        lblDate.Location = new System.Drawing.Point(52, 88);


                        cmbDate.Size = new System.Drawing.Size(196, 23);

                        cmbDate.Location = new System.Drawing.Point(178, 84);


                        // lblDtFrom is narrowed to 57 and placed at 115 to keep the 172 edge;
                        // dtpFrom spans 178 to 265, lblDtTo 268 to 287 and dtpTo 288 to 374, flush
                        // with the combo boxes.
                        lblDtFrom.Size = new System.Drawing.Size(57, 15);

                        lblDtFrom.Location = new System.Drawing.Point(115, 114);


                        dtpFrom.Size = new System.Drawing.Size(87, 23);

                        dtpFrom.Location = new System.Drawing.Point(178, 111);


                        lblDtTo.Size = new System.Drawing.Size(19, 15);

                        lblDtTo.Location = new System.Drawing.Point(268, 115);


                        dtpTo.Size = new System.Drawing.Size(86, 23);

                        dtpTo.Location = new System.Drawing.Point(288, 111);

                        // Unlike the English case, chkLatest gets a width and moves to x 5, ending
                        // at 229. cbRestoretoOG starts at 236, so the two checkboxes share one row
                        // without overlapping.
                        chkLatest.Size = new System.Drawing.Size(224, 19);

                        chkLatest.Location = new System.Drawing.Point(5, 3);

                        //CHKTORESTORETOORIGINALLOCATION

                        cbRestoretoOG.Size = new System.Drawing.Size(225, 19);

                        cbRestoretoOG.Location = new System.Drawing.Point(236, 5);

                        // Both path labels end at 178 (25 + 153 and 21 + 157), and the path values
                        // txtRestoreLocation and txtHaveDiskLocation start at 179 on rows y 27 and
                        // y 54.
                        lblRestoreLocation.Size = new System.Drawing.Size(153, 15);

                        lblRestoreLocation.Location = new System.Drawing.Point(25, 27);

                        lblHaveDiskLocation.Size = new System.Drawing.Size(157, 15);

                        lblHaveDiskLocation.Location = new System.Drawing.Point(21, 54);


                        // The buttons form one block: btnSearch spans 140 to 240, btnAdd starts at
                        // 246 (140 + 106) and ends at 330, and btnRestore runs from 140 with width
                        // 190, so it also ends at 330 until the resize after the switch replaces
                        // its Size.
                        btnSearch.Size = new System.Drawing.Size(100, 24);

                        btnSearch.Location = new System.Drawing.Point(140, 77);


                        btnAdd.Size = new System.Drawing.Size(84, 24);

                        btnAdd.Location = new System.Drawing.Point(246, 78);


                        btnRestore.Size = new System.Drawing.Size(190, 24);

                        btnRestore.Location = new System.Drawing.Point(140, 104);


                        // Summary column at x 508, with lblFiles at y 18, lblFilesSelected at 38,
                        // lblSize at 59 and lblBytesSelected at 86.
                        lblFiles.Location = new System.Drawing.Point(508, 18);

                        lblSize.Size = new System.Drawing.Size(125, 18);

                        lblSize.Location = new System.Drawing.Point(508, 59);

                        lblBytesSelected.Location = new System.Drawing.Point(508, 86);

                        lblFilesSelected.Location = new System.Drawing.Point(508, 38);

                        txtHaveDiskLocation.Location = new System.Drawing.Point(179,54);

                        txtRestoreLocation.Location = new System.Drawing.Point(179, 27);

                        // The two browse buttons sit at x 360, 181 px right of the path values, on
                        // rows y 24 and 49.
                        btnChangeLocation.Location = new System.Drawing.Point(360, 24);

                        btnHDBrowse.Location = new System.Drawing.Point(360, 49);

                        break;
                    // Keeps the English input column from 105 to 301, with labels ending at 101
                    // (17 + 84, 8 + 93, 12 + 89, 14 + 87, 13 + 88). Unlike English, it also places
                    // the checkbox row, the path rows and every button.
                    case "German":





                        lblSearch.Size = new System.Drawing.Size(84, 15);
                        lblSearch.Location = new System.Drawing.Point(17, 7);


                        txtSearchString.Size = new System.Drawing.Size(196, 23);
                        txtSearchString.Location = new System.Drawing.Point(105, 3);

                        lblbackupset.Size = new System.Drawing.Size(93, 15);
                        lblbackupset.Location = new System.Drawing.Point(8, 33);


                        cmbBackupset.Size = new System.Drawing.Size(196, 23);

                        cmbBackupset.Location = new System.Drawing.Point(105, 30);

                        lblBackupLocation.Size = new System.Drawing.Size(89, 15);

                        lblBackupLocation.Location = new System.Drawing.Point(12, 60);


                        cmbBackupLocation.Size = new System.Drawing.Size(196, 23);

                        cmbBackupLocation.Location = new System.Drawing.Point(105, 57);

                        lblDate.Size = new System.Drawing.Size(87, 15);

                        lblDate.Location = new System.Drawing.Point(14, 88);


                        cmbDate.Size = new System.Drawing.Size(196, 23);

                        cmbDate.Location = new System.Drawing.Point(105, 84);


                        lblDtFrom.Size = new System.Drawing.Size(88, 15);

                        lblDtFrom.Location = new System.Drawing.Point(13, 114);


                        dtpFrom.Size = new System.Drawing.Size(87, 23);

                        dtpFrom.Location = new System.Drawing.Point(105, 111);


                        // dtpFrom ends at 192; lblDtTo, 20 px wide at 194, ends at 214, one pixel
                        // before dtpTo at 215.
                        lblDtTo.Size = new System.Drawing.Size(20, 15);

                        lblDtTo.Location = new System.Drawing.Point(194, 115);

                        dtpTo.Size = new System.Drawing.Size(86, 23);

                        dtpTo.Location = new System.Drawing.Point(215, 111);

                        // chkLatest spans 5 to 153, and cbRestoretoOG starts at 158 with width
                        // 294, the widest of any case.
                        chkLatest.Size = new System.Drawing.Size(148, 19);

                        chkLatest.Location = new System.Drawing.Point(5, 3);

                        //CHKTORESTORETOORIGINALLOCATION

                        cbRestoretoOG.Size = new System.Drawing.Size(294, 19);

                        cbRestoretoOG.Location = new System.Drawing.Point(158, 5);

                        // Path labels end at 219 (43 + 176 and 73 + 146). The values start at 225,
                        // and the browse buttons sit 176 px further right at 401.
                        lblRestoreLocation.Size = new System.Drawing.Size(176, 15);

                        lblRestoreLocation.Location = new System.Drawing.Point(43, 27);

                        lblHaveDiskLocation.Size = new System.Drawing.Size(146, 15);

                        lblHaveDiskLocation.Location = new System.Drawing.Point(73, 54);


                        // The button block starts at 228: btnAdd at 228 + 106 = 334, and
                        // btnRestore below spans 228 to 418 until the final resize.
                        btnSearch.Size = new System.Drawing.Size(100, 24);

                        btnSearch.Location = new System.Drawing.Point(228, 77);


                        btnAdd.Size = new System.Drawing.Size(84, 24);

                        btnAdd.Location = new System.Drawing.Point(334, 78);


                        btnRestore.Size = new System.Drawing.Size(190, 24);

                        btnRestore.Location = new System.Drawing.Point(228, 104);


                        // Summary column at x 583, with lblFilesSelected at y 31 instead of
                        // French's 38.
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
                    // The input column widens to 245 px, from 171 to 416, because labels reach
                    // 165: lblSearch 29 + 52 + 84, lblbackupset 8 + 157, lblBackupLocation 22 + 1
                    // + 142 and lblDate 51 + 21 + 93 all give 165.
                    case "Hungarian":




                        lblSearch.Size = new System.Drawing.Size(84, 15);
                        lblSearch.Location = new System.Drawing.Point(29 + 52, 7);


                        txtSearchString.Size = new System.Drawing.Size(245, 23);
                        txtSearchString.Location = new System.Drawing.Point(171, 3);

                        lblbackupset.Size = new System.Drawing.Size(157, 15);
                        lblbackupset.Location = new System.Drawing.Point(8, 33);


                        cmbBackupset.Size = new System.Drawing.Size(245, 23);

                        cmbBackupset.Location = new System.Drawing.Point(171, 30);

                        lblBackupLocation.Size = new System.Drawing.Size(142, 15);

                        lblBackupLocation.Location = new System.Drawing.Point(22+1, 60);


                        cmbBackupLocation.Size = new System.Drawing.Size(245, 23);

                        cmbBackupLocation.Location = new System.Drawing.Point(171, 57);

                        lblDate.Size = new System.Drawing.Size(93, 15);
                        lblDate.Location = new System.Drawing.Point(51 + 21, 88);



                        cmbDate.Size = new System.Drawing.Size(245, 23);

                        cmbDate.Location = new System.Drawing.Point(171, 84);


                        lblDtFrom.Size = new System.Drawing.Size(73, 15);

                        lblDtFrom.Location = new System.Drawing.Point(92, 114);


                        dtpFrom.Size = new System.Drawing.Size(87, 23);

                        dtpFrom.Location = new System.Drawing.Point(171, 111);


                        // lblDtTo is widest here at 51 px, spanning 262 to 313, so dtpTo moves to
                        // 330 and still ends at 416 (330 + 86), flush with the wider combo boxes.
                        // dtpFrom spans 171 to 258.
                        lblDtTo.Size = new System.Drawing.Size(51, 15);

                        lblDtTo.Location = new System.Drawing.Point(262, 115);

                        dtpTo.Size = new System.Drawing.Size(86, 23);

                        dtpTo.Location = new System.Drawing.Point(330, 111);

                        // chkLatest spans 8 to 152, and cbRestoretoOG starts at 161.
                        chkLatest.Size = new System.Drawing.Size(144, 19);

                        chkLatest.Location = new System.Drawing.Point(8, 3);

                        //CHKTORESTORETOORIGINALLOCATION

                        cbRestoretoOG.Size = new System.Drawing.Size(185, 19);

                        cbRestoretoOG.Location = new System.Drawing.Point(161, 5);

                        // Path labels end at 115 (5 + 110 and 17 + 98). The values start at 121,
                        // and the browse buttons sit at 297.
                        lblRestoreLocation.Size = new System.Drawing.Size(110, 15);
                        lblRestoreLocation.Location = new System.Drawing.Point(5, 27);

                        lblHaveDiskLocation.Size = new System.Drawing.Size(98, 15);
                        lblHaveDiskLocation.Location = new System.Drawing.Point(17, 54);


                        // The button block starts at 124: btnAdd at 230, and btnRestore spans 124
                        // to 314 until the final resize.
                        btnSearch.Size = new System.Drawing.Size(100, 24);

                        btnSearch.Location = new System.Drawing.Point(124, 77);


                        btnAdd.Size = new System.Drawing.Size(84, 24);

                        btnAdd.Location = new System.Drawing.Point(230, 78);


                        btnRestore.Size = new System.Drawing.Size(190, 24);

                        btnRestore.Location = new System.Drawing.Point(124, 104);


                        // Summary column at x 490.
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
                    // Uses a 202-px column from 128 to 330, with labels ending at 124: 29 + 31 +
                    // 64, 8 + 30 + 86, 5 + 119, 23 + 101 and 29 + 40 + 55.
                    case "Italian":



                        lblSearch.Size = new System.Drawing.Size(64, 15);
                        lblSearch.Location = new System.Drawing.Point(29 + 31, 7);


                        txtSearchString.Size = new System.Drawing.Size(202, 23);
                        txtSearchString.Location = new System.Drawing.Point(128, 3);

                        lblbackupset.Size = new System.Drawing.Size(86, 15);

                        lblbackupset.Location = new System.Drawing.Point(8 +30, 33);


                        cmbBackupset.Size = new System.Drawing.Size(202, 23);

                        cmbBackupset.Location = new System.Drawing.Point(128, 30);

                        lblBackupLocation.Size = new System.Drawing.Size(119, 15);

                        lblBackupLocation.Location = new System.Drawing.Point(5, 60);


                        cmbBackupLocation.Size = new System.Drawing.Size(202, 23);

                        cmbBackupLocation.Location = new System.Drawing.Point(128, 57);

                        lblDate.Size = new System.Drawing.Size(101, 15);

                        // lblDate is at y 87 here, one pixel above the 88 used in the English,
                        // French, German and Hungarian cases.
                        lblDate.Location = new System.Drawing.Point(23, 87);


                        cmbDate.Size = new System.Drawing.Size(202, 23);

                        cmbDate.Location = new System.Drawing.Point(128, 84);


                        lblDtFrom.Size = new System.Drawing.Size(55, 15);

                        lblDtFrom.Location = new System.Drawing.Point(29 + 40, 114);


                        dtpFrom.Size = new System.Drawing.Size(87, 23);

                        dtpFrom.Location = new System.Drawing.Point(128, 111);


                        // dtpFrom spans 128 to 215, lblDtTo 216 to 242 and dtpTo 244 to 330.
                        lblDtTo.Size = new System.Drawing.Size(26, 15);

                        lblDtTo.Location = new System.Drawing.Point(216, 115);


                        dtpTo.Size = new System.Drawing.Size(86, 23);

                        dtpTo.Location = new System.Drawing.Point(244, 111);

                        // chkLatest spans 5 to 182, and cbRestoretoOG starts at 188.
                        chkLatest.Size = new System.Drawing.Size(177, 19);

                        chkLatest.Location = new System.Drawing.Point(5, 3);

                        //CHKTORESTORETOORIGINALLOCATION

                        cbRestoretoOG.Size = new System.Drawing.Size(210, 19);

                        cbRestoretoOG.Location = new System.Drawing.Point(188, 5);

                        // Path labels end at 182 (29 + 25 + 128 and 29 - 1 + 154). The values
                        // start at 188, and the browse buttons sit at 364.
                        lblRestoreLocation.Size = new System.Drawing.Size(128, 15);

                        lblRestoreLocation.Location = new System.Drawing.Point(29 + 25, 27);

                        lblHaveDiskLocation.Size = new System.Drawing.Size(154, 15);

                        lblHaveDiskLocation.Location = new System.Drawing.Point(29 - 1, 54);


                        // The button block starts at 191: btnAdd at 297, and btnRestore ends at
                        // 381 until the final resize.
                        btnSearch.Size = new System.Drawing.Size(100, 24);

                        btnSearch.Location = new System.Drawing.Point(191, 77);


                        btnAdd.Size = new System.Drawing.Size(84, 24);

                        btnAdd.Location = new System.Drawing.Point(297, 78);


                        btnRestore.Size = new System.Drawing.Size(190, 24);

                        btnRestore.Location = new System.Drawing.Point(191, 104);


                        // Summary column at x 541.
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
                    // Uses a 209-px column from 140 to 349, with labels ending at 134: lblSearch
                    // 29 - 7 + 112, lblbackupset 12 + 122, lblDate 24 + 110, and both
                    // lblBackupLocation and lblDtFrom 35 + 99.
                    case "Portuguese":



                        lblSearch.Size = new System.Drawing.Size(112, 15);
                        lblSearch.Location = new System.Drawing.Point(29 - 7, 7);


                        txtSearchString.Size = new System.Drawing.Size(209, 23);
                        txtSearchString.Location = new System.Drawing.Point(140, 3);

                        lblbackupset.Size = new System.Drawing.Size(122, 15);
                        lblbackupset.Location = new System.Drawing.Point(12, 33);

                        cmbBackupset.Size = new System.Drawing.Size(209, 23);

                        cmbBackupset.Location = new System.Drawing.Point(140, 30);

                        lblBackupLocation.Size = new System.Drawing.Size(99, 15);

                        lblBackupLocation.Location = new System.Drawing.Point(35, 60);


                        cmbBackupLocation.Size = new System.Drawing.Size(209, 23);

                        cmbBackupLocation.Location = new System.Drawing.Point(140, 57);

                        lblDate.Size = new System.Drawing.Size(110, 15);

                        lblDate.Location = new System.Drawing.Point(24, 87);


                        cmbDate.Size = new System.Drawing.Size(209, 23);

                        cmbDate.Location = new System.Drawing.Point(140, 84);


                        lblDtFrom.Size = new System.Drawing.Size(99, 15);

                        lblDtFrom.Location = new System.Drawing.Point(35, 114);


                        dtpFrom.Size = new System.Drawing.Size(87, 23);

                        dtpFrom.Location = new System.Drawing.Point(140, 111);


                        // dtpFrom spans 140 to 227, lblDtTo 228 to 259 and dtpTo 263 to 349.
                        lblDtTo.Size = new System.Drawing.Size(31, 15);

                        lblDtTo.Location = new System.Drawing.Point(228, 115);


                        dtpTo.Size = new System.Drawing.Size(86, 23);

                        dtpTo.Location = new System.Drawing.Point(263, 111);

                        // chkLatest spans 5 to 193, and cbRestoretoOG starts at 199.
                        chkLatest.Size = new System.Drawing.Size(188, 19);

                        chkLatest.Location = new System.Drawing.Point(5, 3);

                        //CHKTORESTORETOORIGINALLOCATION

                        cbRestoretoOG.Size = new System.Drawing.Size(186, 19);

                        cbRestoretoOG.Location = new System.Drawing.Point(199, 5);

                        // Path labels end at 148 (29 + 25 + 94 and 33 + 115). The values start at
                        // 154, and the browse buttons sit at 330.
                        lblRestoreLocation.Size = new System.Drawing.Size(94, 15);
                        lblRestoreLocation.Location = new System.Drawing.Point(29 + 25, 27);

                        lblHaveDiskLocation.Size = new System.Drawing.Size(115, 15);
                        lblHaveDiskLocation.Location = new System.Drawing.Point(33, 54);


                        // The button block starts at 157: btnAdd at 263, and btnRestore ends at
                        // 347 until the final resize.
                        btnSearch.Size = new System.Drawing.Size(100, 24);

                        btnSearch.Location = new System.Drawing.Point(157, 77);


                        btnAdd.Size = new System.Drawing.Size(84, 24);

                        btnAdd.Location = new System.Drawing.Point(263, 78);


                        btnRestore.Size = new System.Drawing.Size(190, 24);

                        btnRestore.Location = new System.Drawing.Point(157, 104);


                        // Summary column at x 529.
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
                    // Uses a 209-px column from 142 to 351, with labels ending at 138: 29 + 18 +
                    // 91, 8 - 1 + 131, 1 + 5 + 132, 29 - 7 + 116 and 29 + 47 + 62.
                    case "Spanish (Spanish)":




                        lblSearch.Size = new System.Drawing.Size(91, 15);
                        lblSearch.Location = new System.Drawing.Point(29 + 18, 7);


                        txtSearchString.Size = new System.Drawing.Size(209, 23);
                        txtSearchString.Location = new System.Drawing.Point(142, 3);

                        lblbackupset.Size = new System.Drawing.Size(131, 15);
                        lblbackupset.Location = new System.Drawing.Point(8 - 1, 33);

                        cmbBackupset.Size = new System.Drawing.Size(209, 23);

                        cmbBackupset.Location = new System.Drawing.Point(142, 30);

                        lblBackupLocation.Size = new System.Drawing.Size(132, 15);

                        lblBackupLocation.Location = new System.Drawing.Point(1 + 5, 60);


                        cmbBackupLocation.Size = new System.Drawing.Size(209, 23);

                        cmbBackupLocation.Location = new System.Drawing.Point(142, 57);

                        lblDate.Size = new System.Drawing.Size(116, 15);

                        lblDate.Location = new System.Drawing.Point(29 - 7, 88);


                        cmbDate.Size = new System.Drawing.Size(209, 23);

                        cmbDate.Location = new System.Drawing.Point(142, 84);


                        lblDtFrom.Size = new System.Drawing.Size(62, 15);

                        // lblDtFrom is at y 115 here rather than 114, on the same row as lblDtTo.
                        lblDtFrom.Location = new System.Drawing.Point(29 + 47, 115);


                        dtpFrom.Size = new System.Drawing.Size(87, 23);

                        dtpFrom.Location = new System.Drawing.Point(142, 111);


                        // lblDtTo is only 15 px wide, spanning 244 to 259, with dtpFrom ending at
                        // 229 and dtpTo running from 265 to 351.
                        lblDtTo.Size = new System.Drawing.Size(15, 15);

                        lblDtTo.Location = new System.Drawing.Point(244, 115);


                        dtpTo.Size = new System.Drawing.Size(86, 23);

                        dtpTo.Location = new System.Drawing.Point(265, 111);

                        // chkLatest spans 8 to 186, and cbRestoretoOG starts at 192.
                        chkLatest.Size = new System.Drawing.Size(178, 19);

                        chkLatest.Location = new System.Drawing.Point(8, 3);

                        //CHKTORESTORETOORIGINALLOCATION

                        cbRestoretoOG.Size = new System.Drawing.Size(184, 19);

                        cbRestoretoOG.Location = new System.Drawing.Point(192, 5);

                        // Path labels end at 179 (29 + 30 + 120 and 29 - 24 + 174). The values
                        // start 10 px later at 189, and the browse buttons sit at 365.
                        lblRestoreLocation.Size = new System.Drawing.Size(120, 15);
                        lblRestoreLocation.Location = new System.Drawing.Point(29 + 30, 27);

                        lblHaveDiskLocation.Size = new System.Drawing.Size(174, 15);
                        lblHaveDiskLocation.Location = new System.Drawing.Point(29 - 24, 54);


                        // The button block starts at 129: btnAdd at 235, and btnRestore ends at
                        // 319 until the final resize.
                        btnSearch.Size = new System.Drawing.Size(100, 24);

                        btnSearch.Location = new System.Drawing.Point(129, 77);


                        btnAdd.Size = new System.Drawing.Size(84, 24);

                        btnAdd.Location = new System.Drawing.Point(235, 78);


                        btnRestore.Size = new System.Drawing.Size(190, 24);

                        btnRestore.Location = new System.Drawing.Point(129, 104);


                        // Summary column at x 506.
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
                    // Uses a 209-px column from 196 to 405, with labels ending at 192: a 43-px
                    // lblSearch at 29 + 120, a 188-px lblbackupset at 8 - 4, then 29 + 13 + 150,
                    // 29 + 68 + 95 and 29 + 87 + 76.
                    case "Swedish":




                        lblSearch.Size = new System.Drawing.Size(43, 15);
                        lblSearch.Location = new System.Drawing.Point(29 + 120, 7);


                        txtSearchString.Size = new System.Drawing.Size(209, 23);
                        txtSearchString.Location = new System.Drawing.Point(196, 3);

                        lblbackupset.Size = new System.Drawing.Size(188, 15);
                        lblbackupset.Location = new System.Drawing.Point(8 - 4, 33);

                        cmbBackupset.Size = new System.Drawing.Size(209, 23);

                        cmbBackupset.Location = new System.Drawing.Point(196, 30);

                        lblBackupLocation.Size = new System.Drawing.Size(150, 15);

                        lblBackupLocation.Location = new System.Drawing.Point(29 + 13, 60);


                        cmbBackupLocation.Size = new System.Drawing.Size(209, 23);

                        cmbBackupLocation.Location = new System.Drawing.Point(196, 57);

                        lblDate.Size = new System.Drawing.Size(95, 15);

                        lblDate.Location = new System.Drawing.Point(29 + 68, 88);


                        cmbDate.Size = new System.Drawing.Size(209, 23);

                        cmbDate.Location = new System.Drawing.Point(196, 84);


                        lblDtFrom.Size = new System.Drawing.Size(76, 15);

                        lblDtFrom.Location = new System.Drawing.Point(29 + 87, 115);


                        dtpFrom.Size = new System.Drawing.Size(87, 23);

                        dtpFrom.Location = new System.Drawing.Point(196, 111);


                        // dtpFrom spans 196 to 283, lblDtTo 291 to 313 and dtpTo 319 to 405.
                        lblDtTo.Size = new System.Drawing.Size(22, 15);

                        lblDtTo.Location = new System.Drawing.Point(291, 115);


                        dtpTo.Size = new System.Drawing.Size(86, 23);

                        dtpTo.Location = new System.Drawing.Point(319, 111);

                        // chkLatest spans 8 to 196, and cbRestoretoOG starts at 202.
                        chkLatest.Size = new System.Drawing.Size(188, 19);

                        chkLatest.Location = new System.Drawing.Point(8, 3);

                        //CHKTORESTORETOORIGINALLOCATION

                        cbRestoretoOG.Size = new System.Drawing.Size(173, 19);

                        cbRestoretoOG.Location = new System.Drawing.Point(202, 5);

                        // Path labels end at 120 (5 + 115 and 29 - 9 + 100). The values start at
                        // 135, and the browse buttons sit at 311.
                        lblRestoreLocation.Size = new System.Drawing.Size(115, 15);
                        lblRestoreLocation.Location = new System.Drawing.Point(5, 27);

                        lblHaveDiskLocation.Size = new System.Drawing.Size(100, 15);
                        lblHaveDiskLocation.Location = new System.Drawing.Point(29 - 9, 54);


                        // The button block starts at 138: btnAdd at 244, and btnRestore ends at
                        // 328 until the final resize.
                        btnSearch.Size = new System.Drawing.Size(100, 24);

                        btnSearch.Location = new System.Drawing.Point(138, 77);


                        btnAdd.Size = new System.Drawing.Size(84, 24);

                        btnAdd.Location = new System.Drawing.Point(244, 78);


                        btnRestore.Size = new System.Drawing.Size(190, 24);

                        btnRestore.Location = new System.Drawing.Point(138, 104);


                        // Summary column at x 521.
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
                    // Any other value, including null or another spelling of a listed name, gets
                    // exactly the English US numbers, so again only the listed controls move and
                    // the rest keep their current geometry.
                    default:




                        lblSearch.Size = new System.Drawing.Size(72, 15);
                        lblSearch.Location = new System.Drawing.Point(30, 7);


                        txtSearchString.Size = new System.Drawing.Size(196, 23);
                        txtSearchString.Location = new System.Drawing.Point(105, 3);

                        lblbackupset.Size = new System.Drawing.Size(73, 15);

                        lblbackupset.Location = new System.Drawing.Point(29, 33);


                        cmbBackupset.Size = new System.Drawing.Size(196, 23);

                        cmbBackupset.Location = new System.Drawing.Point(105, 30);


                        lblBackupLocation.Size = new System.Drawing.Size(101, 15);

                        lblBackupLocation.Location = new System.Drawing.Point(1, 60);


                        cmbBackupLocation.Size = new System.Drawing.Size(196, 23);

                        cmbBackupLocation.Location = new System.Drawing.Point(105, 57);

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

                        // As in the English case, chkLatest, lblFiles and lblSize get a Location
                        // only, and the restore-location row and the action buttons are not
                        // touched.
                        chkLatest.Location = new System.Drawing.Point(365, 11);


                        lblFiles.Location = new System.Drawing.Point(125, 0);

                        lblSize.Location = new System.Drawing.Point(139, 0);

                        lblBytesSelected.Location = new System.Drawing.Point(1075, 70);

                        lblFilesSelected.Location = new System.Drawing.Point(1075, 39);

                        break;
                }
            }
            catch (Exception eh)
            {

            }
            // Runs after the switch whichever case matched, and also after the catch, so
            // btnRestore always ends 162 by 29. The 190 by 24 set inside the non-English cases is
            // replaced while their Location stays. Because this line is outside the try, an
            // exception here reaches the caller.
            btnRestore.Size = new System.Drawing.Size(162, 29);
        
    }
    }

}
