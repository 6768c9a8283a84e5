/*
 * Upgrades the local database one version at a time, from the version stored in Settings up to 10,
 * by adding columns and tables and rewriting form questions. ExecuteMigrationScripts reads the
 * version, runs the step for it, writes the next version and, in most steps, calls itself. A
 * database at 7, for example, runs steps 7, 8 and 9 and ends at 10. The IsDataMigrationInProgress
 * application property is set on entry and cleared when the version is 0 or has no step. Results
 * of the recursive calls are dropped, so a caller sees only what the first step returned.
 */
using BRINOFEN.Base.Models.Content.Learning;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace BRINOFEN.Base.Services
{
    public class MigrationManager
    {
        private readonly Repository _contentRepository;

        // This is to execute all migration scripts only and nothing else
        public MigrationManager(Repository contentRepository)
        {
            _contentRepository = contentRepository;
        }


        public bool ExecuteMigrationScripts()
        {
            // Every recursive call sets the flag again, and it turns false only at the two exits
            // that find nothing to run.
            Application.Current.Properties["IsDataMigrationInProgress"] = true;

            // Read again on every call, so each recursive call depends on the previous step's
            // version write having taken effect.
            int dbVersion = _contentRepository.GetCurrentDBVersion();

            // Version 0 counts as nothing to migrate: the flag is cleared and true is returned.
            if (dbVersion == 0)
            {
                Application.Current.Properties["IsDataMigrationInProgress"] = false;
                return true;
            }

            // Moves the version to 2 before altering Image, then returns true without calling
            // itself, so steps from 2 onward run on a later call.
            if (dbVersion == 1)
            {
                try
                {
                    // The version row is deleted and inserted again here, while the steps from 4
                    // on update it in place.
                    string saveDbVersion = "DELETE FROM Settings WHERE Key = 'DataBaseVersion'";
                    _contentRepository.ExecuteSQLCommand(saveDbVersion);

                    saveDbVersion = "INSERT OR REPLACE INTO Settings ([Key], [Value]) VALUES('DataBaseVersion', '2')";
                    _contentRepository.ExecuteSQLCommand(saveDbVersion);

                    string sqlAddParentId = "ALTER TABLE Image ADD ParentId TEXT";
                    _contentRepository.ExecuteSQLCommand(sqlAddParentId);
                }
                catch (Exception)
                { }

                return true;
            }

            // Like step 1 but for Widget.DataQuery. This step does recurse, yet returns true
            // whatever the later steps return.
            if (dbVersion == 2)
            {
                try
                {
                    string saveDbVersion = "DELETE FROM Settings WHERE Key = 'DataBaseVersion'";
                    _contentRepository.ExecuteSQLCommand(saveDbVersion);

                    saveDbVersion = "INSERT OR REPLACE INTO Settings ([Key], [Value]) VALUES('DataBaseVersion', '3')";
                    _contentRepository.ExecuteSQLCommand(saveDbVersion);

                    string sqlAddDataQuery = "ALTER TABLE Widget ADD DataQuery Text";
                    _contentRepository.ExecuteSQLCommand(sqlAddDataQuery);
                }
                catch (Exception)
                { }

                ExecuteMigrationScripts();

                return true;
            }

            if (dbVersion == 3)
            {
                try
                {
                    // Replaces form 4's question list with a JSON array of ids; questions 12 and
                    // 13 are inserted below to match it.
                    string updateQuestionsForm = "UPDATE Form SET Questions = '[{\"Id\":1}, {\"Id\":8},{\"Id\":12},{\"Id\":13},{\"Id\":9}]' WHERE Id = 4";
                    _contentRepository.ExecuteSQLCommand(updateQuestionsForm);

                    string updateQuestionText = "UPDATE FormQuestion\r\n                                                SET QuestionText = 'Please give the name of your peer on this occasion'\r\n                                                WHERE Id = 8";
                    _contentRepository.ExecuteSQLCommand(updateQuestionText);

                    string insertQuestion_12 =
                        "INSERT INTO FormQuestion (Id, InputType, QuestionText)\r\n                                                   VALUES (12, 'LongText', 'Please give the contact details of your peer on this occasion')";
                    _contentRepository.ExecuteSQLCommand(insertQuestion_12);

                    string insertQuestion_13 =
                        "INSERT INTO FormQuestion (Id, InputType, QuestionText)\r\n                                            VALUES (13, 'LongText', 'Please give the role of your peer on this occasion')";
                    _contentRepository.ExecuteSQLCommand(insertQuestion_13);

                    //We add one hour in time to correct past time under 12 hour local time formatting due to a bug

                    string userId = _contentRepository.GetCurrentUserId();
                    List<UserContent> userContents = _contentRepository.GetUserContentForUserId(userId);

                    // For each row, UpdateDate is logged, moved back one hour, saved as yyyy-MM-dd
                    // HH:mm:ss.fffffff and logged again. A value at 10:00 becomes 09:00 on the
                    // same day, and one at 00:30 moves to 23:30 the day before.
                    foreach (UserContent userContent in userContents)
                    {
                        _contentRepository.LogError("userContentTimeStampBeforeUpdate", userContent.UpdateDate);

                        DateTime updateDate = new DateTime();
                        bool isDateParsed = false;
                        
                        try
                        {
                            // Tried first as a date string in the current culture; if that throws,
                            // the text is read as a tick count.
                            updateDate = DateTime.Parse(userContent.UpdateDate);
                            isDateParsed = true;
                        }
                        catch (Exception)
                        {
                            isDateParsed = false;
                        }

                        if (!isDateParsed)
                        {
                            try
                            {
                                updateDate = new DateTime(long.Parse(userContent.UpdateDate));
                            }
                            catch (Exception)
                            { }
                        }

                        // A value that fails both parses keeps DateTime's default and is replaced
                        // with the current UTC time before the shift.
                        if (updateDate == new DateTime())
                        {
                            updateDate = DateTime.UtcNow;
                        }

                        userContent.UpdateDate = updateDate.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss.fffffff");

                        _contentRepository.SaveUserContent(userContent);

                        _contentRepository.LogError("userContentTimeStampAfterUpdate", userContent.UpdateDate);
                    }

                    // After the shift, the user's row with the highest UpdateDate is set to the
                    // current UTC time; quotes in the id are doubled for the inline SQL.
                    if(!String.IsNullOrWhiteSpace(userId))
                    {
                        string lastUpdate = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff");
                        string updateLast = $"UPDATE UserContent SET UpdateDate = '{lastUpdate}' WHERE Id = (SELECT Id FROM UserContent WHERE UserId = '{userId.Replace("'", "''")}' ORDER BY UpdateDate DESC LIMIT 1)";
                        _contentRepository.ExecuteSQLCommand(updateLast);
                    }
                }
                catch (Exception)
                { }

                // As in the steps for versions 1 and 2, the version moves on even when a statement
                // above throws, so the call below does not run this step again on rows it shifted.
                string saveDbVersion = "UPDATE Settings SET Value = 4 WHERE Key = 'DataBaseVersion'";
                _contentRepository.ExecuteSQLCommand(saveDbVersion);

                ExecuteMigrationScripts();

                // Returns false whatever the recursive calls returned, as every later step does.
                return false;
            }

            // Steps from here on have no try/catch. A statement that throws propagates to the
            // caller before the version is written, so the next call starts this step again.
            if (dbVersion == 4)
            {
                string sqlAddPermissionList = "ALTER TABLE User ADD PermissionList TEXT";
                _contentRepository.ExecuteSQLCommand(sqlAddPermissionList);

                string sqlAddToken = "ALTER TABLE User ADD UserToken TEXT";
                _contentRepository.ExecuteSQLCommand(sqlAddToken);

                string saveDbVersion = "UPDATE Settings SET Value = 5 WHERE Key = 'DataBaseVersion'";
                _contentRepository.ExecuteSQLCommand(saveDbVersion);

                ExecuteMigrationScripts();

                return false;
            }

            // Here the version is written before the app-specific user update and the Folder
            // [Group] column; in step 4 it is written last.
            if (dbVersion == 5)
            {
                string sqlAddOptionsToQuestion = "ALTER TABLE FormQuestion ADD Options TEXT";
                _contentRepository.ExecuteSQLCommand(sqlAddOptionsToQuestion);

                string sqlAddCPDYear = "ALTER TABLE User ADD CPDYear TEXT";
                _contentRepository.ExecuteSQLCommand(sqlAddCPDYear);

                string saveDbVersion = "UPDATE Settings SET Value = 6 WHERE Key = 'DataBaseVersion'";
                _contentRepository.ExecuteSQLCommand(saveDbVersion);
                
                // Runs only when the RootParentId resource equals this value. Users with LoginType
                // Subscriber are then marked not authorized and not current.
                if (((string)(Xamarin.Forms.Application.Current.Resources["RootParentId"])) == "2958B82C-F178-4975-924A-D7E4572DF252")
                {
                    string updateUsers = "UPDATE User SET IsAuthorized = 0 WHERE LoginType = 'Subscriber'";
                    _contentRepository.ExecuteSQLCommand(updateUsers);

                    updateUsers = "UPDATE User SET IsCurrentUser = 0 WHERE LoginType = 'Subscriber'";
                    _contentRepository.ExecuteSQLCommand(updateUsers);
                }

                string sqlAddGroup = "ALTER TABLE Folder ADD [Group] TEXT";
                _contentRepository.ExecuteSQLCommand(sqlAddGroup);

                ExecuteMigrationScripts();
                return false;
            }

            // Adds user and structure columns, gives UserContent a Deleted column that defaults to
            // -1 and a CpdGuid column, and extends form 4 with questions 24 to 26.
            if (dbVersion == 6)
            {
                string sqlAddGroup = "ALTER TABLE Folder ADD [Group] TEXT";
                _contentRepository.ExecuteSQLCommand(sqlAddGroup);

                string sqlAddToken = "ALTER TABLE User ADD UserToken TEXT";
                _contentRepository.ExecuteSQLCommand(sqlAddToken);

                string sqlAddActiveYear = "ALTER TABLE User ADD ActiveCPDYear TEXT";
                _contentRepository.ExecuteSQLCommand(sqlAddActiveYear);
                
                string sqlAddGroupToStructure = "ALTER TABLE Structure ADD [Group] TEXT";
                _contentRepository.ExecuteSQLCommand(sqlAddGroupToStructure);

                string sqlAddValmemexUserId = "ALTER TABLE User ADD VALMEMEXUserId int";
                _contentRepository.ExecuteSQLCommand(sqlAddValmemexUserId);

                // Form 4 now lists 1, 8, 13, 24, 25, 26 and 9, so question 12 drops out of it
                // while its row stays in FormQuestion.
                string updateQuestionsForm = "UPDATE Form SET Questions = '[{\"Id\":1},{\"Id\":8},{\"Id\":13},{\"Id\":24},{\"Id\":25},{\"Id\":26},{\"Id\":9}]' WHERE Id = 4";
                _contentRepository.ExecuteSQLCommand(updateQuestionsForm);

                string insertQuestion24 = "INSERT INTO FormQuestion (Id, InputType, QuestionText)\r\n                                        VALUES(24, 'LongText', 'Please give the organisation of your peer on this occasion')";
                _contentRepository.ExecuteSQLCommand(insertQuestion24);

                string insertQuestion25 = "INSERT INTO FormQuestion (Id, InputType, QuestionText)\r\n\t                                    VALUES (25, 'LongText', 'Please give the telephone number of your peer on this occasion')";
                _contentRepository.ExecuteSQLCommand(insertQuestion25);

                string insertQuestion26 = "INSERT INTO FormQuestion (Id, InputType, QuestionText)\r\n\t                                    VALUES (26, 'LongText', 'Please give the email address of your peer on this occasion')";
                _contentRepository.ExecuteSQLCommand(insertQuestion26);

                string sqlAddDeletedCEPEntry = "ALTER TABLE UserContent ADD Deleted integer default -1";
                _contentRepository.ExecuteSQLCommand(sqlAddDeletedCEPEntry);

                string sqlAddCpdGuidToUserContent = "ALTER TABLE UserContent ADD CpdGuid TEXT";
                _contentRepository.ExecuteSQLCommand(sqlAddCpdGuidToUserContent);
                
                string saveDbVersion = "UPDATE Settings SET Value = 7 WHERE Key = 'DataBaseVersion'";
                _contentRepository.ExecuteSQLCommand(saveDbVersion);

                ExecuteMigrationScripts();
                return false;
            }

            // Adds the publishing type column that step 8 fills in and swaps form 4's email
            // question.
            if (dbVersion == 7)
            {
                string sqlAddContentPublishTypeToFolder = "ALTER TABLE Folder ADD ContentPublishingType integer";
                _contentRepository.ExecuteSQLCommand(sqlAddContentPublishTypeToFolder);

                string insertQuestion27 = "INSERT INTO FormQuestion (Id, InputType, QuestionText)\r\n                                        VALUES(27, 'VerifiedEmail', 'Please give the email address of your peer on this occasion')";
                _contentRepository.ExecuteSQLCommand(insertQuestion27);

                // Question 27, a VerifiedEmail input, takes the place of 26 in form 4; question 26
                // stays in FormQuestion.
                string updateQuestionsFormSql = "UPDATE Form SET Questions = '[{\"Id\":1},{\"Id\":8},{\"Id\":13},{\"Id\":24},{\"Id\":25},{\"Id\":27},{\"Id\":9}]' WHERE Id = 4";
                _contentRepository.ExecuteSQLCommand(updateQuestionsFormSql);
                
                string saveDbVersion = "UPDATE Settings SET Value = 8 WHERE Key = 'DataBaseVersion'";
                _contentRepository.ExecuteSQLCommand(saveDbVersion);

                ExecuteMigrationScripts();
                return false;
            }

            //Manually control the ContentPublishingType value for folders only
            if (dbVersion == 8)
            {
                // Master folders with no publishing type get one chosen by RootParentId:
                // IssueBasedTOC for one value, FeedBased for the other, and none for any other
                // value.
                if (((string)(Xamarin.Forms.Application.Current.Resources["RootParentId"])) == "63819644-076B-4604-B1FE-CABA97CC3057")
                {
                    string setFolderPublishingType = "UPDATE Folder SET ContentPublishingType = 'IssueBasedTOC' WHERE ContentPublishingType IS NULL AND IsMasterFolder = 1";
                    _contentRepository.ExecuteSQLCommand(setFolderPublishingType);
                }
                else if (((string)(Xamarin.Forms.Application.Current.Resources["RootParentId"])) == "2958B82C-F178-4975-924A-D7E4572DF252")
                {
                    string setFolderPublishingType = "UPDATE Folder SET ContentPublishingType = 'FeedBased' WHERE ContentPublishingType IS NULL AND IsMasterFolder = 1";
                    _contentRepository.ExecuteSQLCommand(setFolderPublishingType);
                }

                // Question 6's text changes for every app. Question 10 and form 5's list change
                // only when RootParentId matches the value below.
                string updateQuestionText = "UPDATE FormQuestion SET QuestionText = 'Describe an unplanned event or activity that enabled you to learn something new or refresh your knowledge or skills' WHERE Id = 6";
                _contentRepository.ExecuteSQLCommand(updateQuestionText);

                if (((string)(Xamarin.Forms.Application.Current.Resources["RootParentId"])) == "2958B82C-F178-4975-924A-D7E4572DF252")
                {
                    updateQuestionText = "UPDATE FormQuestion SET QuestionText = 'Provide us with a reflective account of how you met one or more of the standards for pharmacy professionals. The GPhC will tell you which standard(s) to choose from each year' WHERE Id = 10";
                    _contentRepository.ExecuteSQLCommand(updateQuestionText);

                    // Form 5 is reduced to questions 1 and 10.
                    updateQuestionText = "UPDATE Form SET Questions = '[{\"Id\":1},{\"Id\":10}]' WHERE Id = 5";
                    _contentRepository.ExecuteSQLCommand(updateQuestionText);
                }

                string saveDbVersion = "UPDATE Settings SET Value = 9 WHERE Key = 'DataBaseVersion'";
                _contentRepository.ExecuteSQLCommand(saveDbVersion);

                ExecuteMigrationScripts();
                return false;
            }

            // Final step: a Deleted column for folders, a cleanup of users and the ErrorLog table,
            // ending at version 10.
            if (dbVersion == 9)
            {
                string sqlAddDeletedToFolder = "ALTER TABLE Folder ADD Deleted integer default 0";
                _contentRepository.ExecuteSQLCommand(sqlAddDeletedToFolder);

                // Users whose Id is longer than 80 characters are marked not authorized and not
                // current.
                string removeInvalidResults =
                    "UPDATE User SET IsAuthorized = 0, IsCurrentUser = 0 WHERE length(Id) > 80";
                _contentRepository.ExecuteSQLCommand(removeInvalidResults);

                //V10 log file
                string createErrorLogTable =
                    "CREATE TABLE ErrorLog(\r\n                                                Id integer primary key,\r\n                                                ExceptionMessage text,\r\n                                                StackTrace text,\r\n                                                DateStamp text,\r\n                                                AppId text)";
                // Creates the table that ErrorLog.PostErrorMessage inserts into; its integer
                // primary key numbers the rows.
                _contentRepository.ExecuteSQLCommand(createErrorLogTable);

                string saveDbVersion = "UPDATE Settings SET Value = 10 WHERE Key = 'DataBaseVersion'";
                _contentRepository.ExecuteSQLCommand(saveDbVersion);

                ExecuteMigrationScripts();
                return false;
            }

            // Reached at version 10 and at any version without a step, negative ones included. A
            // full chain clears the flag here.
            Application.Current.Properties["IsDataMigrationInProgress"] = false;
            return false;
        }
    }
}
