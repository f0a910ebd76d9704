SELECT whiteList FROM SMSContentReplace;
